/*
 * Edits one position's facings, stack limits and merchandising styles in a window, applying each
 * change to EditPosition at once as a DoingObj. Every new change goes onto a local Undos list and
 * empties Redos; undo and redo move entries between the two lists, calling DoingDo with true to
 * reverse and false to apply. The green tick hands each local Undos entry, oldest first, to the
 * planogram document's own undo history and closes. The red cross or Escape reverses the local
 * entries, newest first, before closing. UpdateScreen raises change notifications so bound fields
 * reread values after an edit is applied or reversed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace Spanner2
{
    public partial class PositionEditorPegboard : Window
    {
        /// <summary>
        /// The position under edit; its Planogram.Doc receives the window's undo entries when the
        /// edit is confirmed.
        /// </summary>
        public PositionObj EditPosition { get; set; }
        
        /// <summary>
        /// Changes made in this window, oldest first; the last entry is the next one to undo.
        /// </summary>
        public ObservableCollection<DoingObj> Undos { get; set; }
        /// <summary>
        /// Undone changes; the last entry is the next one to redo. Each new edit clears this list,
        /// so redo never replays onto a state that has since changed.
        /// </summary>
        public ObservableCollection<DoingObj> Redos { get; set; }
        /// <summary>
        /// DataContext is the window itself, so bindings resolve paths such as EditPosition or
        /// Undos against this object.
        /// </summary>
        public PositionEditorPegboard( PositionObj editPosition)
        {
            InitializeComponent();
            this.EditPosition = editPosition;
            this.Undos = new ObservableCollection<DoingObj>();
            this.Redos = new ObservableCollection<DoingObj>();
            this.DataContext = this;
        }
        /// <summary>
        /// The button's Tag picks the direction: exactly "Undo" undoes, any other string redoes,
        /// and a null Tag or a sender that is not a Button does nothing.
        /// </summary>
        private void Button_UnReDo_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Button? button = sender as Button;
                if (button is not null)
                {
                    string? undo = button.Tag as string;
                    if (undo is not null)
                    {

                        if (undo == "Undo")
                        {
                            this.UndoOne();
                        }
                        else
                        {
                            this.RedoOne();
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
        /// Takes the newest applied change, reverses it and moves it to Redos; an empty list is a
        /// no-op. Example: Undos [A, B] gives Undos [A] and Redos [B] after B is reversed.
        /// </summary>
        private void UndoOne()
        {
            if (Undos.Count > 0)
            {
                DoingObj undoThis = this.Undos.Last();
                undoThis.DoingDo(true);
                this.Undos.Remove(undoThis);
                this.Redos.Add(undoThis);
                this.UpdateScreen();
            }
        }
        /// <summary>
        /// Mirror of UndoOne: reapplies the newest undone change and moves it back onto Undos.
        /// Example: Redos [B] with Undos [A] gives Undos [A, B].
        /// </summary>
        private void RedoOne()
        {
            if (Redos.Count > 0)
            {
                DoingObj redoThis = this.Redos.Last();
                redoThis.DoingDo(false);
                this.Redos.Remove(redoThis);
                this.Undos.Add(redoThis);
                this.UpdateScreen();
            }
        }
        /// <summary>
        /// Notifies bindings about six properties. LinearFacings is not in this list, so callers
        /// that change it notify it themselves.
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
        /// Cancels the edit: every change made here is rolled back before the window closes.
        /// </summary>
        private void RedCross_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.ExitThis();
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// Confirms the edit. DoingDo is not called here, because each change was applied when it
        /// was made; the entries are passed on in the order they were recorded. Anything left in
        /// Redos is dropped.
        /// </summary>
        private void GreenTick_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                foreach (DoingObj undoThis in this.Undos)
                {
                    this.EditPosition.Planogram.Doc.AddUndo(undoThis);
                }
                this.Close();
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// Reverses the applied changes newest first, the same order that repeated UndoOne calls
        /// would use, so each one is undone against the state it produced. Redos entries are
        /// already reversed and are left alone.
        /// </summary>
        private void ExitThis()
        {
            foreach (DoingObj undoThis in this.Undos.Reverse())
            {
                undoThis.DoingDo(true);
            }
            this.Close();
        }
        /// <summary>
        /// Escape cancels the same way the red cross does. Ctrl+Z undoes and Ctrl+Y redoes, with
        /// either Ctrl key held.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.Escape)
                {
                    this.ExitThis();
                }
                else
                    if (e.Key == Key.Z && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
                {
                    this.UndoOne();
                }
                else
                    if (e.Key == Key.Y && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
                {
                    this.RedoOne();
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// Commits a typed value when its box loses focus. The switch keys on the bound source
        /// property's name. A change is recorded only when the text parses as an int, is in range
        /// and differs from the current value, so tabbing through unchanged boxes adds no undo
        /// entries.
        /// </summary>
        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                TextBox? textBox = sender as TextBox;
                if (textBox is not null)
                {
                    BindingExpression be = textBox.GetBindingExpression(TextBox.TextProperty);
                    if (be is not null)
                    {
                        int tempInt;
                        switch (be.ResolvedSourcePropertyName)
                        {
                            // Linear facings must be at least 1. Example: typing "0" fails the
                            // check, so nothing is recorded, and UpdateTarget below puts the
                            // stored value back in the box.
                            case "LinearFacings":
                                if (int.TryParse(textBox.Text, out tempInt))
                                {
                                    if (tempInt > 0)
                                    {
                                        if (tempInt != EditPosition.LinearFacings)
                                        {
                                            DoingObj newDoing = this.EditPosition.LinearFacingsDoing(tempInt);
                                            newDoing.DoingDo(false);

                                            this.Undos.Add(newDoing);
                                            this.Redos.Clear();
                                        }
                                    }
                                }
                                break;
                            // Here and in the cases that follow, zero is allowed and only negative
                            // numbers are rejected.
                            case "MaxStack":
                                if (int.TryParse(textBox.Text, out tempInt))
                                {
                                    if (tempInt >= 0)
                                    {
                                        if (tempInt != EditPosition.MaxStack)
                                        {
                                            DoingObj newDoing = this.EditPosition.SetMaxStack(tempInt);
                                            newDoing.DoingDo(false);

                                            this.Undos.Add(newDoing);
                                            this.Redos.Clear();
                                        }
                                    }
                                }
                                break;
                            case "MaxBack":
                                if (int.TryParse(textBox.Text, out tempInt))
                                {
                                    if (tempInt >= 0)
                                    {
                                        if (tempInt != EditPosition.MaxBack)
                                        {
                                            DoingObj newDoing = this.EditPosition.SetMaxBack(tempInt);
                                            newDoing.DoingDo(false);

                                            this.Undos.Add(newDoing);
                                            this.Redos.Clear();
                                        }
                                    }
                                }
                                break;
                            case "MaxCaps":
                                if (int.TryParse(textBox.Text, out tempInt))
                                {
                                    if (tempInt >= 0)
                                    {
                                        if (tempInt != EditPosition.MaxCaps)
                                        {
                                            DoingObj newDoing = this.EditPosition.SetMaxCaps(tempInt);
                                            newDoing.DoingDo(false);

                                            this.Undos.Add(newDoing);
                                            this.Redos.Clear();
                                        }
                                    }
                                }
                                break;
                            // Builds the record directly from its fields: referenceObject1 holds
                            // the current side-cap value, referenceObject2 holds the new one and
                            // targetObject holds the position. DoingDo(false) then applies it.
                            case "SideCapLinearFacings":
                                if (int.TryParse(textBox.Text, out tempInt))
                                {
                                    if (tempInt >= 0)
                                    {
                                        if (tempInt != EditPosition.SideCapLinearFacings)
                                        {
                                            DoingObj newDoing = new DoingObj(this.EditPosition.Planogram.Doc);
                                            newDoing.doingAction = "Change Side Cap Linear Facings";
                                            newDoing.referenceObject1 = this.EditPosition.SideCapLinearFacings;
                                            newDoing.referenceObject2 = tempInt;
                                            newDoing.targetObject = this.EditPosition;
                                            newDoing.DoingDo(false);

                                            this.Undos.Add(newDoing);
                                            this.Redos.Clear();
                                        }
                                    }
                                }
                                break;
                            case "VerticalFacings":
                                if (int.TryParse(textBox.Text, out tempInt))
                                {
                                    if (tempInt >= 0)
                                    {
                                        if (tempInt != EditPosition.VerticalFacings)
                                        {
                                            DoingObj newDoing = this.EditPosition.VerticalFacingsDoing(tempInt);
                                            newDoing.DoingDo(false);

                                            this.Undos.Add(newDoing);
                                            this.Redos.Clear();
                                        }
                                    }
                                }
                                break;
                        }
                    }
                    // Rereads the box from its source, so text that was rejected or could not be
                    // parsed is replaced by the value actually stored.
                    be.UpdateTarget();
                    this.UpdateScreen();
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Stops at 1, so this button never takes vertical facings below one. Unlike the
        /// linear-facings buttons, it calls no UpdateScreen.
        /// </summary>
        private void Button_ReduceVerticalFacings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (EditPosition.VerticalFacings > 1)
                {
                    DoingObj newDoing = this.EditPosition.VerticalFacingsDoing(EditPosition.VerticalFacings - 1);
                    newDoing.DoingDo(false);

                    this.Undos.Add(newDoing);
                    this.Redos.Clear();
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Same floor of 1 as the vertical button. LinearFacings is notified explicitly because
        /// UpdateScreen does not cover it.
        /// </summary>
        private void Button_ReduceFacings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (EditPosition.LinearFacings > 1)
                {
                    DoingObj newDoing = this.EditPosition.LinearFacingsDoing(EditPosition.LinearFacings - 1);
                    newDoing.DoingDo(false);
                    this.Undos.Add(newDoing);
                    this.Redos.Clear();

                    this.EditPosition.CallPropertyChanged("LinearFacings");
                    this.UpdateScreen();
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// No upper bound is checked here; each click records one more vertical facing as its own
        /// undo entry.
        /// </summary>
        private void Button_IncreaseVerticalFacings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DoingObj newDoing = this.EditPosition.VerticalFacingsDoing(EditPosition.VerticalFacings + 1);
                newDoing.DoingDo(false);
                this.Undos.Add(newDoing);
                this.Redos.Clear();
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Each click records one +1 change, so undoing steps back one facing at a time.
        /// </summary>
        private void Button_IncreaseFacings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DoingObj newDoing = this.EditPosition.LinearFacingsDoing(EditPosition.LinearFacings + 1);
                newDoing.DoingDo(false);
                this.Undos.Add(newDoing);
                this.Redos.Clear();

                this.EditPosition.CallPropertyChanged("LinearFacings");
                this.UpdateScreen();
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// A Tag of "Desired" selects the desired minimum, and any other string selects the other
        /// mode. Nothing is recorded when the minimum already equals the current linear facings, so
        /// repeated clicks add no empty undo entries.
        /// </summary>
        private void JellyButton_PositionMinimumFacings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                JellyButton? jb = sender as JellyButton;
                if (jb is not null)
                {
                    string? minFaceType = jb.Tag as string;
                    if (minFaceType is not null)
                    {
                        bool isDesired = minFaceType == "Desired";
                        if (this.EditPosition.MinimumFacings(isDesired) != EditPosition.LinearFacings)
                        {
                            DoingObj newDoing = this.EditPosition.MinimumFacingsDoing(isDesired);
                            newDoing.DoingDo(false);
                            this.Undos.Add(newDoing);
                            this.Redos.Clear();
                            this.UpdateScreen();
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
        /// The Tag picks which style this combo edits: "CapMerchStyle", "SideCapMerchStyle", or
        /// anything else for the main MerchStyle.
        /// </summary>
        private void ComboBox_MerchStyle_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                ComboBox? comboBox = sender as ComboBox;
                if (comboBox is not null)
                {
                    string? whichStyle = comboBox.Tag as string;
                    if (whichStyle is not null)
                    {
                        // The order of this array must match the combo's item order, because
                        // SelectedIndex is used directly as an index into it. Example: MerchStyle
                        // "Tray" gives currentStyle 1; picking the third item, index 2, records
                        // "Case".
                        string[] possibleOptions = { "Unit", "Tray", "Case", "Other" };
                        int currentStyle;
                        switch (whichStyle)
                        {
                            case "CapMerchStyle":
                                currentStyle = Array.IndexOf(possibleOptions, this.EditPosition.CapMerchStyle);
                                break;
                            case "SideCapMerchStyle":
                                currentStyle = Array.IndexOf(possibleOptions, this.EditPosition.SideCapMerchStyle);
                                break;
                            default:
                                currentStyle = Array.IndexOf(possibleOptions, this.EditPosition.MerchStyle);
                                break;
                        }

                        // A stored style that is not in the array gives IndexOf -1, so any
                        // selection counts as a change. Reselecting the current style records
                        // nothing.
                        if (currentStyle != comboBox.SelectedIndex)
                        {
                            string newStyle = possibleOptions[comboBox.SelectedIndex];

                            // whichStyle is passed on so the record targets the same style
                            // property that the comparison above read.
                            DoingObj newDoing = this.EditPosition.MerchandisingStyleDoing(newStyle, whichStyle);
                            newDoing.DoingDo(false);
                            this.Undos.Add(newDoing);
                            this.Redos.Clear();
                            this.UpdateScreen();
                        }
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
