/*
 * Edits one planogram position in a dialog that keeps its own undo history. Each edit builds a
 * DoingObj, either through PositionObj or by hand for side-cap facings and placement. The edit is
 * applied with DoingDo(false), appended to Undos, and Redos is cleared. UndoOne and RedoOne move
 * the newest entry between the two lists, calling DoingDo(true) to reverse it or DoingDo(false) to
 * reapply it. Accepting hands the remaining Undos to the document's history in order, while
 * cancelling reverses them newest first, leaving the position as it was when opened.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Data;
using System.Reflection;
using System.Linq;
using System.Collections.ObjectModel;
using System.Collections.Generic;

namespace Spanner2
{
    public partial class PositionEditorChest : Window
    {
        /// <summary>
        /// The position being edited. Handlers change it directly as each edit is applied, so
        /// changes are live on the position before the dialog is accepted.
        /// </summary>
        public PositionObj EditPosition { get; set; }
        /// <summary>
        /// Edits applied in this dialog, oldest first. The last entry is the next one to undo, and
        /// on accept these are the entries that pass to the document.
        /// </summary>
        public ObservableCollection<DoingObj> Undos { get; set; }
        /// <summary>
        /// Undone edits waiting to be redone. Every new edit clears this list, so redo is only
        /// possible straight after a run of undos.
        /// </summary>
        public ObservableCollection<DoingObj> Redos { get; set; }
        public PositionEditorChest(PositionObj editPosition)
        {
            InitializeComponent();
            EditPosition = editPosition;
            Undos = new ObservableCollection<DoingObj>();
            Redos = new ObservableCollection<DoingObj>();
            // Set last, so the XAML bindings, which resolve against this window's own properties
            // such as EditPosition, find the position and both lists already in place.
            DataContext = this;
        }
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // A left press on the window starts moving it with the mouse.
            DragMove();
        }
        private void RedCross_Click(object sender,RoutedEventArgs e)
        {
            try
            {
                // Closing with the red cross discards every local edit by reversing it, through
                // the same path as Escape.
                ExitThis();
            }
            catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }
        private void GreenTick_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Entries are handed over oldest first, so the document's undo order matches the
                // order they were applied. Redos are not handed over, so edits undone here are
                // left out of the document history.
                foreach (DoingObj doingObj in Undos)
                {
                    EditPosition.Planogram.Doc.AddUndo(doingObj);
                }
                Close();
            }
            catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }
        private void ExitThis()
        {
            // Walking newest first undoes each edit against the state it produced. For example,
            // facings changed 2→3→4 unwind 4→3, then 3→2.
            foreach (DoingObj doingObj in Undos.Reverse())
            {
                doingObj.DoingDo(true);
            }
            Close();
        }
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // Escape leaves through the same path as the close button, reverting all local
                // changes.
                if (e.Key == Key.Escape)
                {
                    ExitThis();
                }
                else
                {
                    //Control work
                    if (e.Key == Key.E)
                    {
                        // The Ctrl state is read at the moment of the key press. Ctrl+E undoes and
                        // Ctrl+D redoes, while plain E or D does nothing here.
                        if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                        {
                            UndoOne();
                        }
                    }
                    if (e.Key == Key.D)
                    {
                        if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                        {
                            RedoOne();
                        }
                    }
                }
            }
            catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }
        private void Button_UnReDo_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button b)
                {
                    if (b.Tag is string s)
                    {
                        // Any string Tag other than "Undo" redoes. A button without a string Tag
                        // does nothing.
                        if (s == "Undo")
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
            catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }
        private void UndoOne()
        {
            // With an empty history, nothing happens and the screen is not refreshed.
            if (Undos.Count > 0)
            {
                DoingObj doingObj = Undos.Last();
                // Reversed before the move, so if DoingDo throws, the entry stays in Undos and the
                // error goes to ProcessError.
                doingObj.DoingDo(true);
                Undos.Remove(doingObj);
                // Moved to Redos so that RedoOne can reapply it later, in reverse order of
                // undoing.
                Redos.Add(doingObj);
                UpdateScreen();
            }

        }
        private void RedoOne()
        {
            if (Redos.Count > 0)
            {
                DoingObj doingObj = Redos.Last();
                // Reapplies the most recently undone edit and returns it to Undos, so it can be
                // undone again.
                doingObj.DoingDo(false);
                Redos.Remove(doingObj);
                Undos.Add(doingObj);
                UpdateScreen();
            }
        }
        /// <summary>
        /// Raises change notices for displayed values that depend on the edited settings, so bound
        /// fields recompute. The directly edited fields, such as LinearFacings or MaxStack, are not
        /// in this list; their handlers refresh them separately.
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
        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is TextBox textBox)
                {
                    // The source property name of the box's Text binding tells which field it
                    // edits, so this one handler serves every numeric box.
                    BindingExpression bindingExpression = textBox.GetBindingExpression(TextBox.TextProperty);
                    if(bindingExpression != null)
                    {
                        if (bindingExpression.ResolvedSourcePropertyName == "LinearFacings")
                        {
                            // Text that does not parse as an integer records no edit, and the box
                            // is reset further down.
                            if(int.TryParse(textBox.Text, out int newNumber))
                            {
                                // Facings must be at least 1, while the stack, back and cap limits
                                // below accept 0. Typing "0" here is rejected.
                                if(newNumber > 0)
                                {
                                    // An unchanged value records no entry, so tabbing through
                                    // boxes does not fill the undo list.
                                    if(newNumber != EditPosition.LinearFacings)
                                    {
                                        DoingObj doingObj = EditPosition.LinearFacingsDoing(newNumber);
                                        doingObj.DoingDo(false);
                                        Undos.Add(doingObj);
                                        Redos.Clear();
                                    }
                                }
                            }
                        }
                        else if (bindingExpression.ResolvedSourcePropertyName == "MaxStack")
                        {
                            if (int.TryParse(textBox.Text, out int newNumber))
                            {
                                if (newNumber >= 0)
                                {
                                    if (newNumber != EditPosition.MaxStack)
                                    {
                                        DoingObj doingObj = EditPosition.SetMaxStack(newNumber);
                                        doingObj.DoingDo(false);
                                        Undos.Add(doingObj);
                                        Redos.Clear();
                                    }
                                }
                            }
                        }
                        else if (bindingExpression.ResolvedSourcePropertyName == "MaxBack")
                        {
                            if (int.TryParse(textBox.Text, out int newNumber))
                            {
                                if (newNumber >= 0)
                                {
                                    if (newNumber != EditPosition.MaxBack)
                                    {
                                        DoingObj doingObj = EditPosition.SetMaxBack(newNumber);
                                        doingObj.DoingDo(false);
                                        Undos.Add(doingObj);
                                        Redos.Clear();
                                    }
                                }
                            }
                        }
                        else if (bindingExpression.ResolvedSourcePropertyName == "MaxCaps")
                        {
                            if (int.TryParse(textBox.Text, out int newNumber))
                            {
                                if (newNumber >= 0)
                                {
                                    if (newNumber != EditPosition.MaxCaps)
                                    {
                                        DoingObj doingObj = EditPosition.SetMaxCaps(newNumber);
                                        doingObj.DoingDo(false);
                                        Undos.Add(doingObj);
                                        Redos.Clear();
                                    }
                                }
                            }
                        }
                        else if (bindingExpression.ResolvedSourcePropertyName == "SideCapLinearFacings")
                        {
                            if (int.TryParse(textBox.Text, out int newNumber))
                            {
                                if (newNumber >= 0)
                                {
                                    if (newNumber != EditPosition.SideCapLinearFacings)
                                    {
                                        // Built by hand rather than through a PositionObj method.
                                        // The action text names the change, referenceObject1 holds
                                        // the old count, and referenceObject2 holds the new one.
                                        DoingObj doingObj = new DoingObj(EditPosition.Planogram.Doc);
                                        doingObj.doingAction = "Change Side Cap Linear Facings";
                                        doingObj.referenceObject1 = EditPosition.SideCapLinearFacings;
                                        doingObj.referenceObject2 = newNumber;
                                        doingObj.targetObject = EditPosition;
                                        doingObj.DoingDo(false);
                                        Undos.Add(doingObj);
                                        Redos.Clear();
                                    }
                                }
                            }
                        }
                    }
                    // Re-reads the source value into the box. Rejected text such as "abc" or "-2"
                    // is replaced by the stored value, and accepted text shows as stored.
                    bindingExpression.UpdateTarget();
                    UpdateScreen();
                }
            }
            catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }

        private void Button_ReduceFacings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Facings never go below 1. From 3 this goes to 2; from 1, nothing happens.
                if (EditPosition.LinearFacings > 1)
                {
                    int newNumber = EditPosition.LinearFacings - 1;
                    DoingObj doingObj = EditPosition.LinearFacingsDoing(newNumber);
                    doingObj.DoingDo(false);
                    Undos.Add(doingObj);
                    Redos.Clear();
                    // LinearFacings is notified here because UpdateScreen does not include it.
                    EditPosition.CallPropertyChanged("LinearFacings");
                    UpdateScreen();
                }
            }
            catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }

        private void Button_IncreaseFacings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // There is no upper limit, so each click adds one facing and one undo entry.
                int newNumber = EditPosition.LinearFacings + 1;
                DoingObj doingObj = EditPosition.LinearFacingsDoing(newNumber);
                doingObj.DoingDo(false);
                Undos.Add(doingObj);
                Redos.Clear();
                EditPosition.CallPropertyChanged("LinearFacings");
                UpdateScreen();
            }
            catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }

        private void JellyButton_PositionMinimumFacings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is JellyButton jellyButton)
                {
                    if (jellyButton.Tag is string tag)
                    {
                        // A "Desired" tag passes true and any other tag passes false, so each
                        // button asks PositionObj for its own facing count.
                        bool isMinimum = tag == "Desired";
                        int newNumber = EditPosition.MinimumFacings(isMinimum);
                        // The proposed count is checked first, so a press that would leave facings
                        // unchanged records nothing.
                        if (newNumber != EditPosition.LinearFacings)
                        {
                            DoingObj doingObj = EditPosition.MinimumFacingsDoing(isMinimum);
                            doingObj.DoingDo(false);
                            Undos.Add(doingObj);
                            Redos.Clear();
                            UpdateScreen();
                        }
                    }
                }
            }
            catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }

        private void ComboBox_MerchStyle_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if(sender is ComboBox comboBox)
                {
                    if (comboBox.Tag is string tag)
                    {
                        // Combo item i maps to merchStyle[i], so the combo's items must be listed
                        // in this same order.
                        string[] merchStyle = { "Unit","Tray","Case","Other"};
                        int selectedIndex;
                        // The tag picks which of the three styles is compared. The same tag is
                        // passed to MerchandisingStyleDoing to choose what it changes.
                        if(tag == "CapMerchStyle")
                        {
                            selectedIndex = Array.IndexOf(merchStyle, EditPosition.CapMerchStyle);
                        }
                        else if(tag == "SideCapMerchStyle")
                        {
                            selectedIndex = Array.IndexOf(merchStyle, EditPosition.SideCapMerchStyle);
                        }
                        else
                        {
                            selectedIndex = Array.IndexOf(merchStyle, EditPosition.MerchStyle);
                        }
                        // When the selection already matches the stored style, as when a binding
                        // sets it, nothing is recorded. A stored style missing from the array
                        // gives -1, so any selection counts as a change.
                        if (selectedIndex != comboBox.SelectedIndex)
                        {
                            string newMerchStyle = merchStyle[comboBox.SelectedIndex];
                            DoingObj doingObj = EditPosition.MerchandisingStyleDoing(newMerchStyle, tag);
                            doingObj.DoingDo(false);
                            Undos.Add(doingObj);
                            Redos.Clear();
                            UpdateScreen();
                        }
                    }
                }
            }
            catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }

        private void ComboBox_Orientation_SelectionChanged(object sender,SelectionChangedEventArgs e)
        {
            try
            {
                if (sender is ComboBox comboBox)
                {
                    BindingExpression bindingExpression = comboBox.GetBindingExpression(Selector.SelectedIndexProperty);
                    if(bindingExpression != null)
                    {
                        // Reflection reads the bound property's current value by name, so one
                        // handler serves main, cap and side-cap orientation.
                        PropertyInfo property = typeof(PositionObj).GetProperty(bindingExpression.ResolvedSourcePropertyName);
                        if(property != null)
                        {
                            var value = property.GetValue(EditPosition);
                            if(value != null)
                            {
                                if (value is int i)
                                {
                                    // Skips the case where the combo was set from the source, so
                                    // only a user's change creates an undo entry.
                                    if (comboBox.SelectedIndex != i)
                                    {
                                        DoingObj doingObj = null;
                                        // Property names other than these two fall through to
                                        // SetOrientation.
                                        if (bindingExpression.ResolvedSourcePropertyName == "CapOrientation")
                                        {
                                            doingObj = EditPosition.SetCapOrientation(comboBox.SelectedIndex);
                                        }else if (bindingExpression.ResolvedSourcePropertyName == "SideCapOrientation")
                                        {
                                            doingObj = EditPosition.SetSideCapOrientation(comboBox.SelectedIndex);
                                        }
                                        else
                                        {
                                            doingObj = EditPosition.SetOrientation(comboBox.SelectedIndex);
                                        }
                                        // An edit is recorded only when the setter returned one.
                                        if(doingObj != null)
                                        {
                                            doingObj.DoingDo(false);
                                            Undos.Add(doingObj);
                                            Redos.Clear();
                                            UpdateScreen();
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Resyncs the combo with the stored value, whether or not an edit was
                    // recorded.
                    bindingExpression.UpdateTarget();
                }
            }
            catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }

        private void ComboBox_SideCapPlacement_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (sender is ComboBox comboBox)
                {
                    // Index 1 means the side cap goes to the right. Index 0, or no selection (-1),
                    // means it does not.
                    bool newBool = comboBox.SelectedIndex == 1;
                    if (newBool != EditPosition.SideCapToRight)
                    {
                        DoingObj doingObj = new DoingObj(EditPosition.Planogram.Doc);
                        doingObj.doingAction = "Change Side Cap Placement";
                        // Only the new placement is stored on the entry; no old value is kept with
                        // it.
                        doingObj.referenceObject1 = newBool;
                        doingObj.targetObject = EditPosition;
                        doingObj.DoingDo(false);
                        Undos.Add(doingObj);
                        Redos.Clear();
                        UpdateScreen();
                    }
                }
            }
            catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
        }
    }
}
