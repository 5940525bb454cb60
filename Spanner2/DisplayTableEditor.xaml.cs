/*
 * Edits one FittingObj (a table) in place. Each handler turns a user change into a DoingObj,
 * applies it at once with DoingDo(false), appends it to Doings and clears ReDoings, so the fitting
 * shows every edit live. UndoOne and RedoOne move the newest entry between the two collections,
 * calling DoingDo(true) or DoingDo(false), and then refresh the TextBox bindings. How the window
 * closes decides what happens to the session: the green tick hands every entry in Doings, oldest
 * first, to the document's undo list, while the red cross or Escape reverses them newest first.
 * Every handler catches exceptions and passes them to MainWindow.SharedApp.ProcessError, so a
 * failed edit is reported rather than thrown out of the event handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Data;
using System.Windows.Shapes;
using System.Windows.Media.Imaging;
using System.Reflection;
using System.Collections.ObjectModel;
using PdfSharp.Drawing;

namespace Spanner2 {
    /// <summary>
    /// Interaction logic for DisplayTableEditor.xaml
    /// </summary>
    public partial class DisplayTableEditor : Window {
        /// <summary>
        /// The fitting being edited, passed in by the caller. Every DoingObj made here targets it,
        /// and most handlers reach the document through EditDisplayTable.Planogram.Doc, so they
        /// expect Planogram to be set.
        /// </summary>
        public FittingObj EditDisplayTable { get; set; }
        /// <summary>
        /// Edits applied during this session, oldest first. The last entry is the next to undo. On
        /// accept they go to the document's undo list, and on cancel they are reversed.
        /// </summary>
        public ObservableCollection<DoingObj> Doings { get; set; }
        /// <summary>
        /// Edits undone during this session, in the order they were undone. The last entry is the
        /// next to redo. Any fresh edit clears this collection, and nothing in it survives closing
        /// the window.
        /// </summary>
        public ObservableCollection<DoingObj> ReDoings { get; set; }

        public DisplayTableEditor(FittingObj displayTable) {
            InitializeComponent();
            EditDisplayTable = displayTable;
            Doings = new ObservableCollection<DoingObj>();
            ReDoings = new ObservableCollection<DoingObj>();
            // Bindings in the XAML resolve against the window itself, so they can reach both
            // EditDisplayTable and window members such as FlowIndex.
            DataContext = this;
        }

        /// <summary>
        /// These are here to enable the windows to be draggable anywhere.
        /// </summary>
        protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e) {
            base.OnMouseLeftButtonDown(e);
            // DragMove needs the left mouse button to be down, which holds inside this override,
            // so pressing anywhere on the window that does not handle the click itself starts a
            // drag.
            DragMove();
        }
        private void RedCross_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Closing with the red cross discards the session the same way Escape does.
                ExitThis();
            }
            catch (Exception er)
            {
                MainWindow.SharedApp.ProcessError(er);
            }
        }

        private void ExitThis()
        {
            // Walks from newest to oldest, the reverse of the order the edits were applied, so
            // each edit is undone against the state it left behind. Entries in ReDoings are
            // already undone and are left alone.
            foreach (DoingObj editReDoing in Doings.Reverse())
            {
                // The true argument is the one UndoOne uses, so each applied edit is rolled back
                // before the window closes.
                editReDoing.DoingDo(true);
            }
            Close();
        }

        private void GreenTick_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The edits are not applied again here, because each was applied as it was made.
                // They are only handed, oldest first, to the document's undo list so the document
                // can undo them later in the right order.
                foreach (DoingObj editDoing in Doings)
                {
                    EditDisplayTable.Planogram.Doc.AddUndo(editDoing);
                }
                Close();
            }
            catch (Exception er)
            {
                MainWindow.SharedApp.ProcessError(er);
            }
        }

        /// <summary>
        /// Finds the FittingObj property behind a TextBox. It reads the name of the source property
        /// resolved by the TextBox's Text binding and looks that name up on FittingObj by
        /// reflection. It returns null if the box has no binding or the binding has not resolved a
        /// name, and also if FittingObj has no public property of that name.
        /// </summary>
        private PropertyInfo TextBoxTextProperty(TextBox textBox)
        {
            BindingExpression be = textBox.GetBindingExpression(TextBox.TextProperty);
            if (be != null && !string.IsNullOrEmpty(be.ResolvedSourcePropertyName))
            {
                return typeof(FittingObj).GetProperty(be.ResolvedSourcePropertyName);
            }
            else { return null; }
        }

        /// <summary>
        /// Shared LostFocus handler for every TextBox bound to a length. The bound property name
        /// picks the validation rule and the undo label. The property must hold a long, or nothing
        /// is recorded.
        /// </summary>
        private void TextBox_Physical_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is TextBox textbox)
                {
                    PropertyInfo myProp = TextBoxTextProperty(textbox);
                    if (myProp != null)
                    {
                        // Converts the typed text into the program's internal length unit, so it
                        // can be compared directly with the stored long value.
                        long physical = EditDisplayTable.Planogram.Doc.App.PhysicalMeasurementToSpannerMeasurement(textbox.Text);
                        object editValue = myProp.GetValue(EditDisplayTable);
                        // A property that is not a long is skipped, so this handler only records
                        // edits to length-valued properties.
                        if (editValue != null && editValue is long theValue)
                        {
                            // Only a real change is recorded. Retyping the same value, or leaving
                            // the box untouched, adds no undo step.
                            if (theValue != physical)
                            {
                                // The defaults cover any property that is not listed below, for
                                // example X or Y: the change is allowed with any value, labelled
                                // "Change Position", and described by the bare property name.
                                bool canEdit = true;
                                string doingName = "Change Position";
                                string descriptor = myProp.Name;
                                switch (myProp.Name)
                                {
                                    case "Height":
                                    case "Width":
                                    case "Depth":
                                    case "MaxMerchHeight":
                                        // Sizes must be strictly positive, so entering 0 for
                                        // Height is rejected, while MaxMerchDepth and LegOffset
                                        // below accept 0.
                                        canEdit = physical > 0;
                                        doingName = "Change Dimension";
                                        break;
                                    case "MaxMerchDepth":
                                    case "LegOffset":
                                        doingName = "Change Dimension";
                                        canEdit = physical >= 0;
                                        break;
                                    // Offsets may be any value, including negative ones. Only
                                    // their label and descriptor change.
                                    case "YOffset":
                                    case "ZOffset":
                                        doingName = "Change Dimension";
                                        // The descriptor is spaced by its capital letters for
                                        // display, unlike the bare names used by the size cases
                                        // above.
                                        descriptor = SpannerFunctions.SpaceByCapitals(descriptor);
                                        break;
                                    case "EdgeSeparation":
                                    case "BackSeparation":
                                    case "MinimumSeparation":
                                    case "MinimumFacingWidth":
                                    case "BorderThickness":
                                        doingName = "Change Dimension";
                                        canEdit = physical >= 0;
                                        descriptor = SpannerFunctions.SpaceByCapitals(descriptor);
                                        break;
                                    default:
                                        // Any property whose name contains "Radius" is labelled as
                                        // a dimension but keeps the default rule of accepting any
                                        // value, including negative ones.
                                        if (myProp.Name.Contains("Radius"))
                                        {
                                            doingName = "Change Dimension";
                                        }
                                        break;
                                }
                                if (canEdit)
                                {
                                    // long1 holds the old value and long2 the new one. The
                                    // planogram's PositionsDetails() is captured here, before the
                                    // change is applied.
                                    DoingObj newDoing = new DoingObj(EditDisplayTable.Planogram.Doc)
                                    {
                                        doingAction = doingName,
                                        long1 = theValue,
                                        long2 = physical,
                                        targetObject = EditDisplayTable,
                                        doingReference = descriptor,
                                        positionsDetails = EditDisplayTable.Planogram.PositionsDetails()
                                    };
                                    // Applied at once so the fitting and its planogram show the
                                    // change while the window is still open.
                                    newDoing.DoingDo(false);
                                    Doings.Add(newDoing);
                                    // A new edit starts a new branch of history, so anything
                                    // undone before it can no longer be redone.
                                    ReDoings.Clear();
                                }
                            }
                        }
                    }
                    // Reads the stored value back into the box whatever happened above. A rejected
                    // or unparsable entry reverts to the current value, and an accepted one is
                    // shown in the program's own format.
                    BindingExpression be = textbox.GetBindingExpression(TextBox.TextProperty);
                    be.UpdateTarget();
                    EditDisplayTable.CallPropertyChanged("ObjectDescription");
                }
            }
            catch (Exception er)
            {
                MainWindow.SharedApp.ProcessError(er);
            }
        }
        /// <summary>
        /// Accepts the position cover as a percentage and stores it in hundredths of a percent. For
        /// example, "75%" becomes 7500.
        /// </summary>
        private void TextBox_PositionCoverPercent_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is TextBox textbox)
                {
                    double percent = double.NaN;
                    // Tries the text with any percent sign removed first. If that fails, keeps
                    // only the numeric characters. That drops the decimal point too, so "75.5 pc"
                    // becomes 755, which the range check then rejects.
                    if (!double.TryParse(textbox.Text.Replace("%", string.Empty), out percent))
                    {
                        double.TryParse(new string(textbox.Text.Where(c => char.IsNumber(c)).ToArray()), out percent);
                    }
                    // A failed parse leaves percent at 0, not NaN, and the range check rejects 0,
                    // so only text that parses as NaN itself is stopped here.
                    if (!double.IsNaN(percent))
                    {
                        // Position cover is only edited for fittings whose FittingType is "Table"
                        // and which belong to a planogram. Any other fitting ignores the entry and
                        // just has its display refreshed.
                        if (EditDisplayTable.FittingType == "Table" && EditDisplayTable.Planogram != null)
                        {
                            // Scaled to an integer in hundredths and rounded to the nearest one.
                            // For example, 62.5 becomes 6250.
                            int newCover = Convert.ToInt32(percent * 100);
                            // Only values from 5000 to 10000 inclusive are accepted, that is 50%
                            // to 100%, and only when they differ from the current PositionCover.
                            if (newCover >= 5000 && newCover <= 10000 && newCover != EditDisplayTable.PositionCover)
                            {
                                // Integer values travel in index1 and index2, not in long1 and
                                // long2. The details are taken from the fitting's own
                                // PositionsDetails() rather than the planogram's.
                                DoingObj newDoing = new DoingObj(EditDisplayTable.Planogram.Doc)
                                {
                                    doingAction = "Change Dimension",
                                    index1 = EditDisplayTable.PositionCover,
                                    index2 = newCover,
                                    targetObject = EditDisplayTable,
                                    doingReference = "Position Cover",
                                    positionsDetails = EditDisplayTable.PositionsDetails()
                                };
                                newDoing.DoingDo(false);
                                Doings.Add(newDoing);
                                ReDoings.Clear();
                            }
                        }
                    }
                    // Raised even when nothing changed, so the box shows the stored cover again
                    // after a rejected or unchanged entry.
                    EditDisplayTable.CallPropertyChanged("PositionCoverPercent");
                    EditDisplayTable.CallPropertyChanged("ObjectDescription");
                }
            }
            catch (Exception er)
            {
                MainWindow.SharedApp.ProcessError(er);
            }
        }

        /// <summary>
        /// Moves the fitting up or down by one notch on its bay. The button's Tag reads "Down" for
        /// down, and any other string means up. Nothing happens if the fitting has no bay.
        /// </summary>
        private void Button_ChangeNotch_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (EditDisplayTable.Bay() != null)
                {
                    if (sender is Button button)
                    {
                        if (button.Tag is string direction)
                        {
                            // fitIndex is the notch position of the fitting's top, counted from
                            // the bay's notch offset. For example, with NotchOffset 100,
                            // NotchSeparation 50 and TopOfFitting 300, fitIndex is 4.0.
                            double fitIndex = ((double)(EditDisplayTable.TopOfFitting - EditDisplayTable.Bay().NotchOffset) / (double)EditDisplayTable.Bay().NotchSeparation);
                            long newY;
                            // When the top sits exactly on a notch, it moves one whole notch. In
                            // the example above, Up gives notch 5 and Down gives notch 3.
                            if (fitIndex == Math.Round(fitIndex))    // fitting is level with notch
                            {
                                long notchDirection = direction == "Down" ? -1 : 1;
                                long highNotch = Convert.ToInt64(Math.Round(fitIndex)) + notchDirection;
                                // Converts the target notch back into the Y of the fitting's base
                                // by taking off the fitting's height. With the example numbers and
                                // Height 40, notch 5 gives 100 + 250 - 40 = 310.
                                newY = EditDisplayTable.Bay().NotchOffset + (highNotch * EditDisplayTable.Bay().NotchSeparation) - EditDisplayTable.Height;
                            }
                            else
                            {
                                // When the top sits between notches, it snaps to the nearest notch
                                // in the chosen direction. With TopOfFitting 320, fitIndex is 4.4:
                                // Down floors to 4, giving Y 260, and Up ceils to 5, giving Y 310.
                                long highNotch = direction == "Down" ? Convert.ToInt64(Math.Floor(fitIndex)) : Convert.ToInt64(Math.Ceiling(fitIndex));
                                newY = EditDisplayTable.Bay().NotchOffset + (highNotch * EditDisplayTable.Bay().NotchSeparation) - EditDisplayTable.Height;
                            }
                            // A move that would put the base at or below 0 is dropped, so pressing
                            // Down at the lowest notch does nothing.
                            if (newY > 0) // still above the bottom of the bay
                            {
                                DoingObj newDoing = new DoingObj(EditDisplayTable.Planogram.Doc)
                                {
                                    doingAction = "Change Position",
                                    long1 = EditDisplayTable.Y,
                                    long2 = newY,
                                    targetObject = EditDisplayTable,
                                    doingReference = "Y",
                                    positionsDetails = EditDisplayTable.Planogram.PositionsDetails()

                                };
                                newDoing.DoingDo(false);
                                Doings.Add(newDoing);
                                ReDoings.Clear();
                                EditDisplayTable.CallPropertyChanged("ObjectDescription");
                            }
                        }
                    }
                }
            }
            catch (Exception er)
            {
                MainWindow.SharedApp.ProcessError(er);
            }
        }

        /// <summary>
        /// Puts the top of the fitting on the typed notch number. Notch 0 is the bay's notch offset
        /// itself. Negative numbers and text that is not a whole number are ignored.
        /// </summary>
        private void TextBox_NotchIndex_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is TextBox textbox)
                {
                    if (int.TryParse(textbox.Text, out int index))
                    {
                        if (index >= 0)
                        {
                            double fitIndex = ((double)(EditDisplayTable.TopOfFitting - EditDisplayTable.Bay().NotchOffset) / (double)EditDisplayTable.Bay().NotchSeparation);
                            long newY;
                            // Both branches compute the same Y, so whether the fitting currently
                            // sits on a notch makes no difference here. For example, with
                            // NotchOffset 100, NotchSeparation 50, Height 40 and notch 3, Y is 100
                            // + 150 - 40 = 210.
                            if (fitIndex == Math.Round(fitIndex))    // fitting is level with notch
                            {
                                newY = EditDisplayTable.Bay().NotchOffset + (index * EditDisplayTable.Bay().NotchSeparation) - EditDisplayTable.Height;
                            }
                            else
                            {
                                newY = EditDisplayTable.Bay().NotchOffset + (index * EditDisplayTable.Bay().NotchSeparation) - EditDisplayTable.Height;
                            }
                            // The same floor rule as the notch buttons applies: a notch low enough
                            // to push the base to 0 or below is ignored.
                            if (newY > 0) // still above the bottom of the bay
                            {
                                DoingObj newDoing = new DoingObj(EditDisplayTable.Planogram.Doc)
                                {
                                    doingAction = "Change Position",
                                    long1 = EditDisplayTable.Y,
                                    long2 = newY,
                                    targetObject = EditDisplayTable,
                                    doingReference = "Y",
                                    positionsDetails = EditDisplayTable.Planogram.PositionsDetails()

                                };
                                newDoing.DoingDo(false);
                                Doings.Add(newDoing);
                                ReDoings.Clear();
                                EditDisplayTable.CallPropertyChanged("ObjectDescription");
                            }
                        }
                    }
                    // Refreshes the box from its binding so it shows the stored notch, both after
                    // a move and after a rejected entry.
                    BindingExpression be = textbox.GetBindingExpression(TextBox.TextProperty);
                    be.UpdateTarget();
                }
            }
            catch (Exception er)
            {
                MainWindow.SharedApp.ProcessError(er);
            }
        }

        /// <summary>
        /// Sets an angle from text in degrees. The TextBox Tag decides which angle. Angles are
        /// stored as whole hundredths of a degree, so "12.5°" becomes 1250.
        /// </summary>
        private void TextBox_Angle_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is TextBox textbox)
                {
                    if (textbox.Tag is string which)
                    {
                        // The degree sign is removed before parsing. If the text still does not
                        // parse, no edit is made and the box is only refreshed.
                        if (double.TryParse(textbox.Text.Replace("°", string.Empty), out double parsedangle))
                        {
                            int newAngle = Convert.ToInt32(Math.Round(parsedangle * 100));
                            int existingAngle = 0;
                            int existringRight = 0;
                            bool canEdit = true;
                            switch (which)
                            {
                                case "Slope":
                                    // The slope must lie from -45 to 45 degrees inclusive. The
                                    // current AngleRight is also captured so it can travel with
                                    // the edit.
                                    canEdit = newAngle >= -4500 && newAngle <= 4500;
                                    existingAngle = EditDisplayTable.AngleDown;
                                    existringRight = EditDisplayTable.AngleRight;
                                    break;
                                case "Merchandising Angle":
                                    // The merchandising angle must lie strictly between 45 and 135
                                    // degrees, so exactly 45 or 135 is rejected.
                                    canEdit = newAngle > 4500 && newAngle < 13500;
                                    existingAngle = EditDisplayTable.MerchandiseAngle;
                                    break;
                            }
                            // A Tag other than the two known values leaves canEdit true and both
                            // existing values at 0.
                            if (canEdit)
                            {
                                // The old angle goes in referenceObject1, the new one in
                                // referenceObject2 and the slope's right angle in
                                // referenceObject3. No equality check is made, so an unchanged
                                // angle still adds an undo step.
                                DoingObj newDoing = new DoingObj(EditDisplayTable.Planogram.Doc)
                                {
                                    doingAction = "Change Angle",
                                    referenceObject1 = existingAngle,
                                    referenceObject2 = newAngle,
                                    referenceObject3 = existringRight,
                                    targetObject = EditDisplayTable,
                                    doingReference = which
                                };
                                newDoing.DoingDo(false);
                                Doings.Add(newDoing);
                                ReDoings.Clear();
                                EditDisplayTable.CallPropertyChanged("ObjectDescription");
                            }
                        }
                        // Refreshing the box shows the stored angle again, which reverts any
                        // out-of-range or unparsable entry.
                        BindingExpression be = textbox.GetBindingExpression(TextBox.TextProperty);
                        be.UpdateTarget();
                    }
                }
            }
            catch (Exception er)
            {
                MainWindow.SharedApp.ProcessError(er);
            }

        }
        /// <summary>
        /// The flow combo box index of the table's flow, the inverse of FlowFromIndex. An unknown
        /// flow gives -1, which leaves the combo box with no selection.
        /// </summary>
        public int FlowIndex
        {
            get
            {
                switch (EditDisplayTable.Flow)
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
        /// Maps a flow combo box index back to its flow name, the inverse of FlowIndex. Any index
        /// outside 0 to 4, including -1 for no selection, gives an empty string.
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
        /// The fitting's SetFlow builds the flow edit. A null result adds nothing to the history,
        /// and the combo box is then reset from its binding.
        /// </summary>
        private void ComboBox_Flow_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (sender is ComboBox combobox)
                {
                    DoingObj newDoing = EditDisplayTable.SetFlow(FlowFromIndex(combobox.SelectedIndex));
                    if (newDoing != null)
                    {
                        // Unlike the other handlers, the DoingObj comes back from SetFlow, yet it
                        // is still applied here with DoingDo(false) and recorded the same way.
                        newDoing.DoingDo(false);
                        Doings.Add(newDoing);
                        ReDoings.Clear();
                    }
                    // Pulls the selection back from its binding so the combo box shows the
                    // fitting's flow as stored after the change or after a refused one.
                    BindingExpression be = combobox.GetBindingExpression(ComboBox.SelectedIndexProperty);
                    be.UpdateTarget();
                    EditDisplayTable.CallPropertyChanged("ObjectDescription");
                }
            }
            catch (Exception er)
            {
                MainWindow.SharedApp.ProcessError(er);
            }
        }

        /// <summary>
        /// Buttons tagged "Undo" step back. A button with any other string Tag steps forward.
        /// </summary>
        private void Button_UndoRedo_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button button)
                {
                    if (button.Tag is string undoRedo)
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
            catch (Exception er)
            {
                MainWindow.SharedApp.ProcessError(er);
            }
        }

        /// <summary>
        /// Reverses the newest applied edit and moves it to ReDoings. An empty history does
        /// nothing.
        /// </summary>
        private void UndoOne()
        {
            if (Doings.Count > 0)
            {
                DoingObj last = Doings.Last();
                last.DoingDo(true);
                ReDoings.Add(last);
                Doings.Remove(last);

                EditDisplayTable.CallPropertyChanged("ObjectDescription");
                // An undo can change any of the bound values, so every TextBox in the window
                // re-reads its binding. Only the ObjectDescription notice is raised on the
                // fitting.
                UpdateTree(this);
            }
        }

        /// <summary>
        /// Re-applies the most recently undone edit and moves it back to Doings. No new branch is
        /// started, so ReDoings is not cleared here.
        /// </summary>
        private void RedoOne()
        {
            if (ReDoings.Count > 0)
            {
                DoingObj last = ReDoings.Last();
                last.DoingDo(false);
                Doings.Add(last);
                ReDoings.Remove(last);

                EditDisplayTable.CallPropertyChanged("ObjectDescription");
                UpdateTree(this);
            }
        }

        /// <summary>
        /// Escape cancels the whole session like the red cross. Ctrl+Z and Ctrl+Y, with either Ctrl
        /// key, undo and redo one step.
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
            catch (Exception er)
            {
                MainWindow.SharedApp.ProcessError(er);
            }
        }

        /// <summary>
        /// Records a colour change for whichever of the four colour properties the picker is bound
        /// to. The choice is made from the binding's source property name.
        /// </summary>
        private void ColourPicker_ColourChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is ColourPicker picker)
                {
                    BindingExpression be = picker.GetBindingExpression(ColourPicker.ColourProperty);
                    if (be != null)
                    {
                        string existingColour = null;
                        // A picker bound to any other property leaves existingColour null, so no
                        // edit is recorded for it.
                        switch (be.ResolvedSourcePropertyName)
                        {
                            case "Colour":
                                existingColour = EditDisplayTable.Colour;
                                break;
                            case "BorderColour":
                                existingColour = EditDisplayTable.BorderColour;
                                break;
                            case "RiserColour":
                                existingColour = EditDisplayTable.RiserColour;
                                break;
                            case "RiserBorderColour":
                                existingColour = EditDisplayTable.RiserBorderColour;
                                break;
                        }
                        // An edit is made only when the fitting already has a colour for that
                        // property and the picked colour differs from it. An unset or empty colour
                        // is therefore never replaced from here.
                        if (!string.IsNullOrEmpty(existingColour) && existingColour != picker.Colour)
                        {
                            DoingObj newDoing = new DoingObj(EditDisplayTable.Planogram.Doc)
                            {
                                doingAction = "Change Colour",
                                referenceObject1 = existingColour,
                                referenceObject2 = picker.Colour,
                                targetObject = EditDisplayTable,
                                doingReference = SpannerFunctions.SpaceByCapitals(be.ResolvedSourcePropertyName)
                            };
                            newDoing.DoingDo(false);
                            Doings.Add(newDoing);
                            ReDoings.Clear();
                            EditDisplayTable.CallPropertyChanged("ObjectDescription");
                        }
                        // Refreshes the picker from the source, so it shows the stored colour even
                        // when no edit was made.
                        be.UpdateTarget();
                    }
                }
            }
            catch (Exception er)
            {
                MainWindow.SharedApp.ProcessError(er);
            }
        }

        /// <summary>
        /// Handles the image context menu. The menu item's Tag names the action, and the Tag of the
        /// Rectangle that opened the menu names which of the fitting's image slots it acts on.
        /// </summary>
        private void MenuItem_Image_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is MenuItem menuitem)
                {
                    if (menuitem.Tag is string which)
                    {
                        if (menuitem.Parent is ContextMenu menu)
                        {
                            if (menu.PlacementTarget is Rectangle rectangle)
                            {
                                if (rectangle.Tag is string imageKey)
                                {
                                    switch (which)
                                    {
                                        case "Save":
                                            // Save, Copy and Edit all need an existing image in
                                            // the slot. CurrentImage returns null when there is
                                            // none, and the action is then skipped.
                                            BitmapSource saveBms = CurrentImage(imageKey);
                                            if (saveBms != null)
                                            {
                                                EditDisplayTable.Planogram.Doc.App.SaveImage(saveBms);
                                            }
                                            break;
                                        case "Edit":
                                            BitmapSource editBms = CurrentImage(imageKey);
                                            if (editBms != null)
                                            {
                                                // The editor is owned by this window and shown
                                                // modally. Its result is applied only when it closes
                                                // with DialogResult true, and then as a new undoable
                                                // image edit.
                                                ImageEditor imageEditor = new ImageEditor(editBms, null, imageKey);
                                                imageEditor.Owner = this;
                                                imageEditor.ShowDialog();
                                                if (imageEditor.DialogResult == true)
                                                {
                                                    AddImage(imageKey, imageEditor.EditImage);
                                                }
                                            }
                                            break;
                                        case "Open":
                                            BitmapSource openBms = EditDisplayTable.Planogram.Doc.App.OpenImage();
                                            if (openBms != null)
                                            {
                                                AddImage(imageKey, openBms);
                                            }
                                            break;
                                        case "Paste":
                                            BitmapSource pasteBms = System.Windows.Clipboard.GetImage();
                                            if (pasteBms != null)
                                            {
                                                AddImage(imageKey, pasteBms);
                                            }
                                            break;
                                        case "Copy":
                                            BitmapSource copyBms = CurrentImage(imageKey);
                                            if (copyBms != null)
                                            {
                                                System.Windows.Clipboard.SetImage(copyBms);
                                            }
                                            break;
                                        case "Delete":
                                            // Deleting needs only the slot name. It is recorded
                                            // like any other edit, so it can be undone before the
                                            // window closes.
                                            DoingObj newDoing = new DoingObj(EditDisplayTable.Planogram.Doc)
                                            {
                                                doingAction = "Delete Image",
                                                targetObject = EditDisplayTable,
                                                doingReference = imageKey
                                            };
                                            newDoing.DoingDo(false);
                                            Doings.Add(newDoing);
                                            ReDoings.Clear();
                                            EditDisplayTable.CallPropertyChanged("ObjectDescription");
                                            break;
                                        case "ImageResources":
                                            // The clicked item is the numbered submenu entry built
                                            // in ContextMenu_Image_Opened, reached through
                                            // e.OriginalSource. Its int Tag is a zero-based index
                                            // into the document's ImageResources.
                                            if (e.OriginalSource is MenuItem selectedResources)
                                            {
                                                if (selectedResources.Tag is int iTag)
                                                {
                                                    // The bounds check covers a resource list that has
                                                    // shrunk since the submenu was built.
                                                    if (EditDisplayTable.Planogram.Doc.ImageResources.Count > iTag)
                                                    {
                                                        AddImage(imageKey, EditDisplayTable.Planogram.Doc.ImageResources[iTag]);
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
            catch (Exception er)
            {
                MainWindow.SharedApp.ProcessError(er);
            }
        }
        /// <summary>
        /// Returns the image held in one of six slots. The slot name's position in typeArray is the
        /// key in the fitting's Images dictionary, for example "Fitting Front" is key 1. An unknown
        /// name or an empty slot gives null.
        /// </summary>
        private BitmapSource CurrentImage(string imageKey)
        {
            // This list appears in three methods, and its order defines the dictionary keys, so
            // all three copies must stay identical.
            string[] typeArray = { "Shelf Riser", "Fitting Front", "Fitting Right", "Fitting Top", "Fitting Bottom", "Fitting Left" };
            if (typeArray.Contains(imageKey))
            {
                int k = Array.IndexOf(typeArray, imageKey);
                if (EditDisplayTable.Images.ContainsKey(k))
                {
                    return EditDisplayTable.Images[k];
                }
                else
                {
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Records an image placed into a slot as an undoable edit. The new bitmap goes in
        /// referenceObject2, and the slot is identified by its name. Names outside the six known
        /// slots are ignored.
        /// </summary>
        private void AddImage(string imageKey, BitmapSource bms)
        {
            string[] typeArray = { "Shelf Riser", "Fitting Front", "Fitting Right", "Fitting Top", "Fitting Bottom", "Fitting Left" };
            if (typeArray.Contains(imageKey))
            {
                int k = Array.IndexOf(typeArray, imageKey);
                DoingObj newDoing = new DoingObj(EditDisplayTable.Planogram.Doc)
                {
                    doingAction = "Add Image",
                    targetObject = EditDisplayTable,
                    referenceObject2 = bms,
                    doingReference = imageKey
                };
                newDoing.DoingDo(false);
                Doings.Add(newDoing);
                ReDoings.Clear();
                EditDisplayTable.CallPropertyChanged("ObjectDescription");
            }
        }

        /// <summary>
        /// Sets up the image context menu each time it opens, so it reflects the current slot, the
        /// clipboard and the document's image resources.
        /// </summary>
        private void ContextMenu_Image_Opened(object sender, RoutedEventArgs e)
        {
            try
            {
                string[] typeArray = { "Shelf Riser", "Fitting Front", "Fitting Right", "Fitting Top", "Fitting Bottom", "Fitting Left" };
                if (sender is ContextMenu menu)
                {
                    if (menu.PlacementTarget is Rectangle rect)
                    {
                        if (rect.Tag is string imageKey)
                        {
                            if (typeArray.Contains(imageKey))
                            {
                                int k = Array.IndexOf(typeArray, imageKey);
                                // Only items with a string Tag matching a case below are changed.
                                // Any other item, such as Open, keeps the visibility set in the
                                // XAML.
                                foreach (MenuItem item in menu.Items.OfType<MenuItem>())
                                {
                                    if (item.Tag is string)
                                    {
                                        switch (item.Tag)
                                        {
                                            case "Save":
                                            case "Copy":
                                            case "Edit":
                                            case "Delete":
                                                // Save, Copy, Edit and Delete are shown only when
                                                // the slot already holds an image.
                                                if (EditDisplayTable.Images.ContainsKey(k))
                                                {
                                                    item.Visibility = Visibility.Visible;
                                                }
                                                else { item.Visibility = Visibility.Collapsed; }
                                                break;
                                            case "Paste":
                                                if (System.Windows.Clipboard.ContainsImage())
                                                {
                                                    item.Visibility = Visibility.Visible;
                                                }
                                                else { item.Visibility = Visibility.Collapsed; }
                                                break;
                                            case "ImageResources":
                                                if (EditDisplayTable.Planogram.Doc.ImageResources.Count > 0)
                                                {
                                                    item.Visibility = Visibility.Visible;
                                                    // The submenu is rebuilt on every opening, so it
                                                    // always matches the document's current list of
                                                    // resources.
                                                    item.Items.Clear();
                                                    // Labels count from 1, while each Tag holds the
                                                    // zero-based index that MenuItem_Image_Click uses to
                                                    // pick the resource. The first resource is labelled
                                                    // "1" and tagged 0.
                                                    int j = 1;
                                                    foreach (BitmapSource bms in EditDisplayTable.Planogram.Doc.ImageResources)
                                                    {
                                                        MenuItem newItem = new MenuItem();
                                                        newItem.Tag = j - 1;
                                                        TextBlock numbertext = new TextBlock()
                                                        {
                                                            Text = j.ToString(),
                                                            Margin = new Thickness(2, 0, 0, 0),
                                                            Width = 20,
                                                            HorizontalAlignment = HorizontalAlignment.Left,
                                                            TextAlignment = TextAlignment.Right
                                                        };
                                                        // The resource already in this slot is highlighted.
                                                        // The comparison is by reference, so an equal but
                                                        // separate bitmap is not highlighted.
                                                        if (EditDisplayTable.Images.ContainsKey(k) && EditDisplayTable.Images[k] == bms)
                                                        {
                                                            numbertext.FontWeight = FontWeights.Bold;
                                                            numbertext.Foreground = Brushes.MintCream;
                                                            numbertext.Background = Brushes.Green;
                                                        }
                                                        // The font shrinks for two- and three-digit numbers
                                                        // so they fit the 20-unit-wide label.
                                                        if (j >= 100)
                                                        {
                                                            numbertext.FontSize = 8;
                                                        }
                                                        else if (j >= 10)
                                                        {
                                                            numbertext.FontSize = 10;
                                                        }
                                                        newItem.Icon = numbertext;
                                                        // Each entry shows a thumbnail no more than 16 units
                                                        // high and 200 units wide.
                                                        Image imageImage = new Image() { Source = bms, MaxHeight = 16, MaxWidth = 200 };
                                                        newItem.Header = imageImage;
                                                        j++;

                                                        item.Items.Add(newItem);
                                                    }
                                                }
                                                else { item.Visibility = Visibility.Collapsed; }
                                                break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception er)
            {
                MainWindow.SharedApp.ProcessError(er);
            }
        }


        /// <summary>
        /// Filters a view of clash pairs down to those involving this fitting. A pair is kept when
        /// either side is the fitting itself or a position placed on it. A null item is rejected.
        /// </summary>
        private void CollectionViewSource_Clashes_Filter(object sender, FilterEventArgs e)
        {
            // Each item is expected to be a pair of PhysicalObj, and typeIndex tells whether each
            // side is a fitting or a position.
            Tuple<PhysicalObj, PhysicalObj> t = (Tuple<PhysicalObj, PhysicalObj>)e.Item;
            if (t != null)
            {
                if (t.Item1.typeIndex == PhysicalObj.TypeIndexFitting && t.Item1 as FittingObj == EditDisplayTable)
                {
                    e.Accepted = true;
                    return;
                }
                if (t.Item2.typeIndex == PhysicalObj.TypeIndexFitting && t.Item2 as FittingObj == EditDisplayTable)
                {
                    e.Accepted = true;
                    return;
                }
                if (t.Item1.typeIndex == PhysicalObj.TypeIndexPosition && (t.Item1 as PositionObj).Fitting == EditDisplayTable)
                {
                    e.Accepted = true;
                    return;
                }
                if (t.Item2.typeIndex == PhysicalObj.TypeIndexPosition && (t.Item2 as PositionObj).Fitting == EditDisplayTable)
                {
                    e.Accepted = true;
                    return;
                }
                e.Accepted = false;
            }
            else
            {
                e.Accepted = false;
            }
        }

        /// <summary>
        /// Walks the visual tree depth-first from the given element and makes every bound TextBox
        /// re-read its source. The walk does not go inside a TextBox, and other controls are not
        /// refreshed.
        /// </summary>
        private void UpdateTree(UIElement uie)
        {
            if (uie != null)
            {
                if (uie is TextBox textBox)
                {
                    BindingExpression be = textBox.GetBindingExpression(TextBox.TextProperty);
                    if (be != null)
                    {
                        be.UpdateTarget();
                    }
                }
                else
                {
                    int childrenCount = VisualTreeHelper.GetChildrenCount(uie);
                    if (childrenCount > 0)
                    {
                        for (int i = 0; i < childrenCount; i++)
                        {
                            DependencyObject child = VisualTreeHelper.GetChild(uie, i);
                            if (child != null)
                            {
                                if (child is UIElement childelement)
                                {
                                    UpdateTree(childelement);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps the leg display combo box to a display name: 0 to 3 give None, Legs, Block and
        /// Sides. Any other index, such as -1 for no selection, falls back to "Legs".
        /// </summary>
        private void ComboBox_DisplayLegs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (sender is ComboBox combo)
                {
                    string display = "Legs";
                    switch (combo.SelectedIndex)
                    {
                        case 0:
                            display = "None";
                            break;
                        case 1:
                            display = "Legs";
                            break;
                        case 2:
                            display = "Block";
                            break;
                        case 3:
                            display = "Sides";
                            break;

                    }
                    // An edit is recorded only when the chosen display differs from the current
                    // one. The old and new names go in referenceObject1 and referenceObject2.
                    if (EditDisplayTable.LegDisplay != display)
                    {
                        DoingObj newDoing = new DoingObj(EditDisplayTable.Planogram.Doc)
                        {
                            doingAction = "Change Leg Display",
                            targetObject = EditDisplayTable,
                            referenceObject1 = EditDisplayTable.LegDisplay,
                            referenceObject2 = display
                        };
                        newDoing.DoingDo(false);
                        Doings.Add(newDoing);
                        ReDoings.Clear();
                        EditDisplayTable.CallPropertyChanged("ObjectDescription");
                    }
                }
            }
            catch (Exception er)
            {
                MainWindow.SharedApp.ProcessError(er);
            }
        }
    }
}
