/*
 * Shows a position from a planogram document in an editable dialog and records each change as a
 * DoingObj so it can be undone or redone inside the dialog. Most edits build a DoingObj from
 * EditPosition, apply it with DoingDo(false), append it to Undos and clear Redos. Dimension edits
 * and snaps instead let EditPosition record the DoingObj in the document's own undo list, and the
 * dialog picks that entry up. Confirming copies any entries the document lacks into its history,
 * and cancelling reverses every entry, newest first. After each change UpdateScreen refreshes the
 * derived values shown on screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Data;
using System.Collections.ObjectModel;

namespace Spanner2
{
    public partial class PositionEditorTable : Window
    {
        /// <summary>
        /// The position being edited. Every change is applied to it directly, so closing the dialog
        /// either keeps the changes or reverses them one by one.
        /// </summary>
        public PositionObj EditPosition { get; set; }
        /// <summary>
        /// Changes made in this dialog, oldest first, so Last() is the most recent one. UndoOne
        /// takes entries from the end, and ExitThis walks the list in reverse.
        /// </summary>
        public ObservableCollection<DoingObj> Undos { get; set; }
        /// <summary>
        /// Changes undone in this dialog, with the most recently undone last. Every new edit clears
        /// it, so a redo can only replay a change that was undone since the last edit.
        /// </summary>
        public ObservableCollection<DoingObj> Redos { get; set; }
    
        /// <summary>
        /// Both lists are created before DataContext is set, so bindings to Undos and Redos find
        /// collections when they first resolve.
        /// </summary>
        public PositionEditorTable(PositionObj editPosition)
        {
            InitializeComponent();

            EditPosition = editPosition;

            Undos = new ObservableCollection<DoingObj>();
            Redos = new ObservableCollection<DoingObj>();

            // Binding to the window rather than to the position lets the XAML reach EditPosition,
            // Undos and Redos through one DataContext.
            DataContext = this;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // Lets the user drag the window by pressing the left button on any part of it that
            // does not handle the click itself.
            this.DragMove();
        }

        /// <summary>
        /// The cancel button: every change made in the dialog is reversed before the window closes.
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
        /// The confirm button keeps the changes already applied to the position and makes sure each
        /// one can be undone from the document later.
        /// </summary>
        private void GreenTick_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Entries that came from ChangeDimensionAddUndo or SnapPositionOnTable are already
                // in the document list, so the Contains check stops them being added twice.
                // Entries built by this dialog, or redone after an undo removed them, are added
                // here.
                foreach (DoingObj du in Undos)
                {
                    if (!EditPosition.Planogram.Doc.Undos.Contains(du))
                    {
                        EditPosition.Planogram.Doc.AddUndo(du);
                    }
                }
                this.Close();
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Reverses every change from this dialog and closes it. Used by the cancel button and the
        /// Escape key.
        /// </summary>
        private void ExitThis()
        {
            // Going newest first means each reversal runs on the state its change left behind. For
            // example, facings changed 2→3 and then 3→4 are undone as 4→3 and then 3→2.
            foreach (DoingObj du  in Undos.Reverse())
            {
                du.DoingDo(true);
                // Removing the entry from the document's list keeps a reversed change out of the
                // document's undo history.
                EditPosition.Planogram.Doc.Undos.Remove(du);
            }
            this.Close();
        }

        /// <summary>
        /// Escape cancels the dialog. Z or Y count as undo or redo only while either Ctrl key is
        /// held down.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.Escape)
                {
                    ExitThis();
                }
                else if (e.Key == Key.Z && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
                {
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

        /// <summary>
        /// The button's Tag picks the action. "Undo" undoes one change, any other string tag redoes
        /// one, and a missing tag does nothing.
        /// </summary>
        private void Button_UnReDo_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Button progButton = sender as Button;
                if (progButton != null)
                {
                    string tag = progButton.Tag as string;
                    if (tag != null)
                    {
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
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Does nothing when Undos is empty. Otherwise it reverses the newest change and moves it
        /// to Redos.
        /// </summary>
        private void UndoOne()
        {
            if (Undos.Count > 0)
            {
                DoingObj du = Undos.Last();
                // Passing true makes DoingDo reverse the change; false, as used elsewhere, applies
                // it.
                du.DoingDo(true);
                // The entry is also removed from the document's history. If the user later
                // confirms, GreenTick adds it back only if it has been redone by then.
                EditPosition.Planogram.Doc.Undos.Remove(du);
                Undos.Remove(du);
                Redos.Add(du);

                UpdateScreen();
            }
        }

        /// <summary>
        /// Re-applies the most recently undone change and moves it back to the end of Undos. The
        /// document's list is not touched here; GreenTick adds the entry when the dialog is
        /// confirmed.
        /// </summary>
        private void RedoOne()
        {
            if (Redos.Count > 0)
            {
                DoingObj du = Redos.Last();
                du.DoingDo(false);
                Redos.Remove(du);
                Undos.Add(du);

                UpdateScreen();
            }
        }

        /// <summary>
        /// Raises change notifications for these six properties of the position, so bindings to
        /// them re-read the values after an edit.
        /// </summary>
        private void UpdateScreen()
        {
            EditPosition.CallPropertyChanged("ObjectDescription");
            EditPosition.CallPropertyChanged("X");
            EditPosition.CallPropertyChanged("Y");
            EditPosition.CallPropertyChanged("AllPositionsUnitsStock");
            EditPosition.CallPropertyChanged("DaysCover");
            EditPosition.CallPropertyChanged("InventoryModel");
        }

        /// <summary>
        /// Applies a whole-number field when its text box loses focus. The property bound to the
        /// text box picks the kind of change to make.
        /// </summary>
        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                TextBox e_textBox = sender as TextBox;
                if (e_textBox != null)
                {
                    BindingExpression theBindingExpression = e_textBox.GetBindingExpression(TextBox.TextProperty);
                    if (theBindingExpression != null)
                    {
                        int parsedValue;
                        switch (theBindingExpression.ResolvedSourcePropertyName)
                        {
                            case "LinearFacings":
                                // Linear facings must be at least 1, while the other fields here
                                // accept 0. Text that does not parse, is out of range or equals
                                // the current value records nothing. For example, "0" or "abc"
                                // typed into LinearFacings leaves the position as it was.
                                if (int.TryParse(e_textBox.Text, out parsedValue) && parsedValue > 0 && parsedValue != EditPosition.LinearFacings)
                                {
                                    DoingObj newdu3 = EditPosition.LinearFacingsDoing(parsedValue);
                                    newdu3.DoingDo(false);
                                    Undos.Add(newdu3);
                                    // A new edit clears the redo list, because the undone changes
                                    // were based on the state before this edit.
                                    Redos.Clear();
                                }
                                break;
                            case "MaxStack":
                                if (int.TryParse(e_textBox.Text, out parsedValue) && parsedValue >= 0 && parsedValue != EditPosition.MaxStack)
                                {
                                    DoingObj newdu5 = EditPosition.SetMaxStack(parsedValue);
                                    newdu5.DoingDo(false);
                                    Undos.Add(newdu5);
                                    Redos.Clear();
                                }
                                break;
                            case "MaxBack":
                                if (int.TryParse(e_textBox.Text, out parsedValue) && parsedValue >= 0 && parsedValue != EditPosition.MaxBack)
                                {
                                    DoingObj newdu7 = EditPosition.SetMaxBack(parsedValue);
                                    newdu7.DoingDo(false);
                                    Undos.Add(newdu7);
                                    Redos.Clear();
                                }
                                break;
                            case "MaxCaps":
                                if (int.TryParse(e_textBox.Text, out parsedValue) && parsedValue >= 0 && parsedValue != EditPosition.MaxCaps)
                                {
                                    DoingObj newdu9 = EditPosition.SetMaxCaps(parsedValue);
                                    newdu9.DoingDo(false);
                                    Undos.Add(newdu9);
                                    Redos.Clear();
                                }
                                break;

                            case "SideCapLinearFacings":
                                if (int.TryParse(e_textBox.Text, out parsedValue) && parsedValue >= 0 && parsedValue != EditPosition.SideCapLinearFacings)
                                {
                                    // Side cap linear facings have no helper on the position, so
                                    // the DoingObj is built here. It stores the action name, the
                                    // old value in referenceObject1 and the new value in
                                    // referenceObject2, and targets the position.
                                    DoingObj du11 = new DoingObj(EditPosition.Planogram.Doc);
                                    du11.doingAction = "Change Side Cap Linear Facings";
                                    du11.referenceObject1 = EditPosition.SideCapLinearFacings;
                                    du11.referenceObject2 = parsedValue;
                                    du11.targetObject = EditPosition;
                                    du11.DoingDo(false);
                                    Undos.Add(du11);
                                    Redos.Clear();
                                }
                                break;
                        }
                        // Reloads the text box from the source property. Text that was rejected
                        // above is replaced by the current value rather than left on screen.
                        theBindingExpression.UpdateTarget();
                    } 
                    
                    // Runs even when nothing changed or the text box has no binding.
                    UpdateScreen();
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Lowers by one the facing count named by the button's Tag. Any tag other than
        /// VerticalFacings or RearFacings acts on LinearFacings.
        /// </summary>
        private void Button_ReduceFacings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Button progButton = sender as Button;
                if (progButton != null)
                {
                    string tag = progButton.Tag as string;
                    if (tag != null)
                    {
                        DoingObj newdu = null;
                        switch (tag)
                        {
                            case "VerticalFacings":
                                // A count of 1 is the floor for all three kinds. At 1 no DoingObj
                                // is made, so nothing is recorded and the screen is not refreshed.
                                if (EditPosition.VerticalFacings > 1)
                                {
                                    newdu = EditPosition.VerticalFacingsDoing(EditPosition.VerticalFacings - 1);
                                }
                                break;
                            case "RearFacings":
                                if (EditPosition.RearFacings > 1)
                                {
                                    newdu = EditPosition.RearFacingsDoing(EditPosition.RearFacings - 1);
                                }
                                break;
                            default:
                                if (EditPosition.LinearFacings > 1)
                                {
                                    newdu = EditPosition.LinearFacingsDoing(EditPosition.LinearFacings - 1);
                                }
                                break;
                        }

                        if (newdu != null)
                        {
                            newdu.DoingDo(false);
                            Undos.Add(newdu);
                            Redos.Clear();

                            // The tag doubles as the property name to notify. A tag outside the
                            // three names still changes LinearFacings, but the notification goes
                            // out for the tag's name instead.
                            EditPosition.CallPropertyChanged(tag);

                            UpdateScreen();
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
        /// Raises by one the facing count named by the Tag, with no upper limit here. Any tag other
        /// than VerticalFacings or RearFacings acts on LinearFacings.
        /// </summary>
        private void Button_IncreaseFacings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Button progButton = sender as Button;
                if (progButton != null)
                {
                    string tag = progButton.Tag as string;
                    if (tag != null)
                    {
                        DoingObj newdu = null;
                        switch (tag)
                        {
                            case "VerticalFacings":
                                newdu = EditPosition.VerticalFacingsDoing(EditPosition.VerticalFacings + 1);
                                break;
                            case "RearFacings":
                                newdu = EditPosition.RearFacingsDoing(EditPosition.RearFacings + 1);
                                break;
                            default:
                                newdu = EditPosition.LinearFacingsDoing(EditPosition.LinearFacings + 1);
                                break;
                        }

                        newdu.DoingDo(false);
                        Undos.Add(newdu);
                        Redos.Clear();

                        EditPosition.CallPropertyChanged(tag);

                        UpdateScreen();

                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Sets linear facings to the minimum the position calculates. A Tag of "Desired" asks for
        /// the desired minimum; any other tag passes false.
        /// </summary>
        private void JellyButton_PositionMinimumFacings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                JellyButton jellyButton = sender as JellyButton;
                if (jellyButton != null)
                {
                    string tag = jellyButton.Tag as string;
                    if (tag != null)
                    {
                        bool desired = (tag == "Desired");

                        // Nothing is recorded when the calculated minimum already equals the
                        // current linear facings, so repeated clicks do not fill the undo list.
                        if (EditPosition.MinimumFacings(desired) != EditPosition.LinearFacings)
                        {
                            DoingObj newdu = EditPosition.MinimumFacingsDoing(desired);
                            newdu.DoingDo(false);
                            Undos.Add(newdu);
                            Redos.Clear();

                            UpdateScreen();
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
        /// The combo box's Tag names which merchandising style to change: CapMerchStyle,
        /// SideCapMerchStyle, or otherwise the main MerchStyle.
        /// </summary>
        private void ComboBox_MerchStyle_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                ComboBox comboBox_Style = sender as ComboBox;
                if (comboBox_Style != null)
                {
                    string tag = comboBox_Style.Tag as string;
                    if (tag != null)
                    {
                        // The selected index is used directly as a position in this array, so the
                        // combo box items must be listed in this same order.
                        string[] merchStyles = { "Unit", "Tray", "Case", "Other" };
                        int currentStyleIndex;
                        switch (tag)
                        {
                            case "CapMerchStyle":
                                // A style not in the array gives IndexOf -1. That never equals a
                                // valid selection, so choosing any item then records a change.
                                currentStyleIndex = Array.IndexOf(merchStyles, EditPosition.CapMerchStyle);
                                break;
                            case "SideCapMerchStyle":
                                currentStyleIndex = Array.IndexOf(merchStyles, EditPosition.SideCapMerchStyle);
                                break;
                            default:
                                currentStyleIndex = Array.IndexOf(merchStyles, EditPosition.MerchStyle);
                                break;
                        }

                        if (currentStyleIndex != comboBox_Style.SelectedIndex)
                        {
                            // For example, SelectedIndex 2 gives "Case", and that name is passed
                            // to MerchandisingStyleDoing along with the tag.
                            string styleToChange = merchStyles[comboBox_Style.SelectedIndex];

                            DoingObj newdu = EditPosition.MerchandisingStyleDoing(styleToChange, tag);
                            newdu.DoingDo(false);
                            Undos.Add(newdu);
                            Redos.Clear();

                            UpdateScreen();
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
        /// Changes one of three orientations. The property bound to SelectedIndex decides which:
        /// cap, side cap, or otherwise the main orientation.
        /// </summary>
        private void ComboBox_Orientation_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                ComboBox comboBox_Orientation = sender as ComboBox;
                if (comboBox_Orientation != null)
                {
                    BindingExpression theBindingExpression = comboBox_Orientation.GetBindingExpression(System.Windows.Controls.Primitives.Selector.SelectedIndexProperty);

                    if (theBindingExpression != null)
                    {
                        // Reflection reads the bound property's current value, so that value can
                        // be compared with the selection before any change is recorded.
                        PropertyInfo piOrientation = typeof(PositionObj).GetProperty(theBindingExpression.ResolvedSourcePropertyName);

                        if (piOrientation != null)
                        {
                            object currentValue = piOrientation.GetValue(EditPosition);
                            if (currentValue != null)
                            {
                                // Only an int value is compared, so selecting the index the
                                // position already has records nothing.
                                if (currentValue is int)
                                {
                                    int currentOrientation = (int)currentValue;

                                    if (comboBox_Orientation.SelectedIndex != currentOrientation)
                                    {
                                        DoingObj newdu = null;

                                        switch (theBindingExpression.ResolvedSourcePropertyName)
                                        {
                                            case "CapOrientation":
                                                newdu = EditPosition.SetCapOrientation(comboBox_Orientation.SelectedIndex);
                                                break;
                                            case "SideCapOrientation":
                                                newdu = EditPosition.SetSideCapOrientation(comboBox_Orientation.SelectedIndex);
                                                break;
                                            default:
                                                newdu = EditPosition.SetOrientation(comboBox_Orientation.SelectedIndex);
                                                break;
                                        }

                                        if (newdu != null)
                                        {
                                            newdu.DoingDo(false);
                                            Undos.Add(newdu);
                                            Redos.Clear();

                                            UpdateScreen();
                                        }
                                    }
                                }
                            }
                        }
                        // Resyncs the combo box with the source whether or not a change was made.
                        theBindingExpression.UpdateTarget();
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Index 1 means the side cap goes to the right, and any other index, including no
        /// selection, means the left.
        /// </summary>
        private void ComboBox_SideCapPlacement_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                ComboBox comboBox_Alignment = sender as ComboBox;
                if (comboBox_Alignment != null)
                {
                    bool toRight = comboBox_Alignment.SelectedIndex == 1;
                    if (toRight != EditPosition.SideCapToRight)
                    {
                        DoingObj newdu = new DoingObj(EditPosition.Planogram.Doc);
                        newdu.doingAction = "Change Side Cap Placement";
                        // Only the new placement is stored here. Reversing it relies on DoingDo
                        // handling this action name with the position as its target.
                        newdu.referenceObject1 = toRight;
                        newdu.targetObject = EditPosition;
                        newdu.DoingDo(false);
                        Undos.Add(newdu);
                        Redos.Clear();

                        UpdateScreen();
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Enter applies a dimension text box at once. Leaving the box does the same through
        /// TextBox_Position_LostFocus.
        /// </summary>
        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                TextBox changeTextBox = sender as TextBox;
                if (changeTextBox != null)
                {
                    if (e.Key == Key.Enter || e.Key == Key.Return)
                    {
                        TextBox_Position(changeTextBox);
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Applies a dimension typed into a text box. It only acts when the box's binding has a
        /// converter, the converted value is a long and the bound property of the position is a
        /// long.
        /// </summary>
        private void TextBox_Position(TextBox textBox)
        {
            BindingExpression be = textBox.GetBindingExpression(TextBox.TextProperty);
            if (be != null)
            {
                if (be.ResolvedSourcePropertyName != null && be.ParentBinding.Converter != null)
                {
                    // Hack to get converted value as long
                    object newValue = be.ParentBinding.Converter.ConvertBack(textBox.Text, typeof(long), null, System.Globalization.CultureInfo.CurrentCulture);

                    // The property name comes from the binding, so the same handler works for each
                    // dimension bound this way.
                    PropertyInfo pi = typeof(PositionObj).GetProperty(be.ResolvedSourcePropertyName);

                    if (newValue is long && pi != null)
                    {
                        long newLongValue = (long)newValue;

                        object currentValue = pi.GetValue(EditPosition);
                        // Text equal to the current value, or a property that is not a long,
                        // records nothing.
                        if (currentValue is long && (long)currentValue != newLongValue)
                        {
                            // ChangeDimensionAddUndo writes its own entry into the document's
                            // history. The code treats the front of that list as the newest entry,
                            // so the front is noted first to tell whether an entry was added.
                            DoingObj originalUndoFront;
                            if (EditPosition.Planogram.Doc.Undos.Count > 0)
                            {
                                originalUndoFront = EditPosition.Planogram.Doc.Undos.First();
                            }
                            else
                            {
                                originalUndoFront = null;
                            }

                            EditPosition.ChangeDimensionAddUndo(be.ResolvedSourcePropertyName, newLongValue);

                            if (EditPosition.Planogram.Doc.Undos.Count > 0)
                            {
                                // A different front entry, or a list that was empty before, means
                                // the call recorded an entry. That entry is then tracked in Undos
                                // so undo and cancel in this dialog can reverse it.
                                if (originalUndoFront == null || originalUndoFront != EditPosition.Planogram.Doc.Undos.First())
                                {
                                    Undos.Add(EditPosition.Planogram.Doc.Undos.First());
                                    Redos.Clear();
                                }
                            }

                            UpdateScreen();
                        }
                    }

                    // Reloads the text box so it shows the value the converter produces from the
                    // property, including when the typed text was not accepted.
                    be.UpdateTarget();
                }
            }
        }

        private void TextBox_Position_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                TextBox changeTextBox = sender as TextBox;
                if (changeTextBox != null)
                {
                    TextBox_Position(changeTextBox);
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Snaps the position on its table, naming the action "Snap " followed by the button's Tag;
        /// for example, a tag of "Left" gives "Snap Left".
        /// </summary>
        private void JellyButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                JellyButton jellyButton = sender as JellyButton;
                if (jellyButton != null)
                {
                    string tag = jellyButton.Tag as string;
                    if (tag != null)
                    {
                        DoingObj originalUndoFront;
                        if (EditPosition.Planogram.Doc.Undos.Count > 0)
                        {
                            originalUndoFront = EditPosition.Planogram.Doc.Undos.First();
                        }
                        else
                        {
                            originalUndoFront = null;
                        }

                        // SnapPositionOnTable records its own entry in the document's history. The
                        // front-of-list check around this call finds that entry, the same way
                        // TextBox_Position does.
                        EditPosition.SnapPositionOnTable("Snap " + tag);

                        if (EditPosition.Planogram.Doc.Undos.Count > 0)
                        {
                            // If the front entry did not change, nothing is added to Undos, but
                            // the screen is still refreshed.
                            if (originalUndoFront == null || originalUndoFront != EditPosition.Planogram.Doc.Undos.First())
                            {
                                Undos.Add(EditPosition.Planogram.Doc.Undos.First());
                                Redos.Clear();
                            }
                        }

                        UpdateScreen();

                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
    }
}
