/*
 * Edits a single position in a second window that keeps its own list of applied changes and a list
 * of undone ones. Handlers for typed values, facing buttons, minimum-facings buttons and
 * merchandising-style boxes each apply a new DoingObj at once, push it onto Undos and empty Redos.
 * The undo and redo buttons, Ctrl+Z and Ctrl+Y shift the newest entry across. Accepting passes
 * every held change to the planogram document's undo history in order. Cancelling reverses them
 * newest first before the window closes. This class has no handlers for orientation, side-cap
 * placement or dragging the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.ObjectModel;

namespace Spanner2 {
    public partial class PositionEditorBar : Window {
        /// <summary>
        /// This position is the target of every edit here. Its Planogram.Doc receives the kept
        /// changes on accept.
        /// </summary>
        public PositionObj EditPosition { get; set; }

        /// <summary>
        /// Lists changes in the order they were applied. UndoOne works on the last one.
        /// </summary>
        public ObservableCollection<DoingObj> Undos { get; set; }
        /// <summary>
        /// Lists undone changes waiting to be redone. Any fresh edit empties it.
        /// </summary>
        public ObservableCollection<DoingObj> Redos { get; set; }

        public PositionEditorBar(PositionObj editPosition) {
            InitializeComponent();
            EditPosition = editPosition;
            Undos = new ObservableCollection<DoingObj>();
            Redos = new ObservableCollection<DoingObj>();

            // Markup bindings resolve against this window, so they can reach the position and both
            // lists.
            this.DataContext = this;
        }

        /// <summary>
        /// A string tag of "Undo" undoes one step. Every other string tag redoes one.
        /// </summary>
        private void Button_UnReDo_Click(object sender, RoutedEventArgs e) {
            try {
                if (sender is Button buttonSender) {
                    if (buttonSender.Tag is string buttonTagStr) {
                        if (buttonTagStr == "Undo") UndoOne();
                        else RedoOne();
                    }
                }
            } catch (Exception error) {MainWindow.SharedApp.ProcessError(error);}
        }

        /// <summary>
        /// Does nothing if Undos is empty. Otherwise it reverses the newest change with
        /// DoingDo(true), moves it to Redos and refreshes the fields.
        /// </summary>
        private void UndoOne() {
            if (Undos.Count > 0) {
                var lastUndo = Undos.Last();
                lastUndo.DoingDo(true);
                Undos.Remove(lastUndo);
                Redos.Add(lastUndo);
                UpdateScreen();
            }
        }

        /// <summary>
        /// Reapplies the newest undone change with DoingDo(false) and returns it to the end of
        /// Undos, so the two lists trade entries one at a time.
        /// </summary>
        private void RedoOne() {
            if (Redos.Count > 0) {
                var lastRedo = Redos.Last();
                lastRedo.DoingDo(false);
                Redos.Remove(lastRedo);
                Undos.Add(lastRedo);
                UpdateScreen();
            }
        }

        /// <summary>
        /// Notifies bindings of six position properties whose displayed values can change with an
        /// edit. LinearFacings is left out here and raised by the facing buttons themselves.
        /// </summary>
        private void UpdateScreen() {
            EditPosition.CallPropertyChanged("ObjectDescription");
            EditPosition.CallPropertyChanged("X");
            EditPosition.CallPropertyChanged("Y");
            EditPosition.CallPropertyChanged("AllPositionsUnitsStock");
            EditPosition.CallPropertyChanged("DaysCover");
            EditPosition.CallPropertyChanged("InventoryModel");
        }

        private void RedCross_Click(object sender, RoutedEventArgs e) {
            try {
                ExitThis();
            } catch (Exception error) {MainWindow.SharedApp.ProcessError(error);}
        }

        private void GreenTick_Click(object sender, RoutedEventArgs e) {
            try {
                // Order is kept, so the document gets the changes oldest first, exactly as they
                // were applied here.
                foreach (var doingObj in Undos) EditPosition.Planogram.Doc.AddUndo(doingObj);
                this.Close();
            } catch (Exception error) {MainWindow.SharedApp.ProcessError(error);}
        }

        private void ExitThis() {
            // Walking the list backwards restores each earlier value in turn. For example,
            // MaxStack changed 2 to 5 and then 5 to 7 is reversed 7 to 5, then 5 to 2.
            foreach (var dObj in Undos.Reverse()) dObj.DoingDo(true);
            this.Close();
        }

        /// <summary>
        /// Escape cancels everything done in this window. Ctrl+Z and Ctrl+Y, with either Ctrl key,
        /// step through the history one change at a time.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e) {
            try {
                if (e.Key == Key.Escape) ExitThis();
                else if (e.Key == Key.Z && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))) UndoOne();
                else if (e.Key == Key.Y && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))) RedoOne();
            } catch (Exception error) {MainWindow.SharedApp.ProcessError(error);}
        }

        /// <summary>
        /// Accepts a number typed into any bound box when the box loses focus. Nothing is recorded
        /// for text that does not parse, such as "4a", for a negative number, for zero facings, or
        /// for the value already held.
        /// </summary>
        private void TextBox_LostFocus(object sender, RoutedEventArgs e) {
            try {
                if (sender is TextBox textBoxSender)
                {
                    var bindingExpression = textBoxSender.GetBindingExpression(TextBox.TextProperty);
                    if (bindingExpression != null)
                    {
                        string sourceName = bindingExpression.ResolvedSourcePropertyName;
                        switch (sourceName)
                        {
                            case "LinearFacings":
                                if (int.TryParse(textBoxSender.Text, out var newLinearFacings))
                                {
                                    if (newLinearFacings > 0 && newLinearFacings != EditPosition.LinearFacings)
                                    {
                                        var doingObj = EditPosition.LinearFacingsDoing(newLinearFacings);
                                        doingObj.DoingDo(false);
                                        Undos.Add(doingObj);
                                        Redos.Clear();
                                    }
                                }
                                break;
                            case "MaxStack":
                                if (int.TryParse(textBoxSender.Text, out var newMaxStack))
                                {
                                    if (newMaxStack >= 0 && newMaxStack != EditPosition.MaxStack)
                                    {
                                        var doingObj = EditPosition.SetMaxStack(newMaxStack);
                                        doingObj.DoingDo(false);
                                        Undos.Add(doingObj);
                                        Redos.Clear();
                                    }
                                }
                                break;
                            case "MaxBack":
                                if (int.TryParse(textBoxSender.Text, out var newMaxBack))
                                {
                                    if (newMaxBack >= 0 && newMaxBack != EditPosition.MaxBack)
                                    {
                                        var doingObj = EditPosition.SetMaxBack(newMaxBack);
                                        doingObj.DoingDo(false);
                                        Undos.Add(doingObj);
                                        Redos.Clear();
                                    }
                                }
                                break;
                            case "MaxCaps":
                                if (int.TryParse(textBoxSender.Text, out var newMaxCaps))
                                {
                                    if (newMaxCaps >= 0 && newMaxCaps != EditPosition.MaxCaps)
                                    {
                                        var doingObj = EditPosition.SetMaxCaps(newMaxCaps);
                                        doingObj.DoingDo(false);
                                        Undos.Add(doingObj);
                                        Redos.Clear();
                                    }
                                }
                                break;
                            case "SideCapLinearFacings":
                                if (int.TryParse(textBoxSender.Text, out var newSideCapLinearFacings))
                                {
                                    if (newSideCapLinearFacings >= 0 && newSideCapLinearFacings != EditPosition.SideCapLinearFacings)
                                    {
                                        // Side-cap facings have no helper on the position, so the
                                        // change carries the previous and new counts directly.
                                        var doingObj = new DoingObj(EditPosition.Planogram.Doc) { doingAction = "Change Side Cap Linear Facings", referenceObject1 = EditPosition.SideCapLinearFacings, referenceObject2 = newSideCapLinearFacings, targetObject = EditPosition };
                                        doingObj.DoingDo(false);
                                        Undos.Add(doingObj);
                                        Redos.Clear();
                                    }
                                }
                                break;
                        }
                    }
                    // Reloads the box from its source so the shown text matches the position,
                    // whether or not a change was recorded.
                    bindingExpression.UpdateTarget();
                    UpdateScreen();
                }
            } catch (Exception error) {MainWindow.SharedApp.ProcessError(error);}
        }

        private void Button_ReduceFacings_Click(object sender, RoutedEventArgs e) {
            try {
                // With one facing left, the button does nothing.
                if (EditPosition.LinearFacings > 1) {
                    var doingObj = EditPosition.LinearFacingsDoing(EditPosition.LinearFacings - 1);
                    doingObj.DoingDo(false);
                    Undos.Add(doingObj);
                    Redos.Clear();
                    EditPosition.CallPropertyChanged("LinearFacings");
                    UpdateScreen();
                }
            } catch (Exception error) {MainWindow.SharedApp.ProcessError(error);}
        }

        /// <summary>
        /// Adding has no guard in this handler, and each click is a separate undo step.
        /// </summary>
        private void Button_IncreaseFacings_Click(object sender, RoutedEventArgs e) {
            try {
                var doingObj = EditPosition.LinearFacingsDoing(EditPosition.LinearFacings + 1);
                doingObj.DoingDo(false);
                Undos.Add(doingObj);
                Redos.Clear();
                EditPosition.CallPropertyChanged("LinearFacings");
                UpdateScreen();
            } catch (Exception error) {MainWindow.SharedApp.ProcessError(error);}
        }

        private void JellyButton_PositionMinimumFacings_Click(object sender, RoutedEventArgs e) {
            try {
                if (sender is JellyButton buttonSender) {
                    if (buttonSender.Tag is string buttonTagStr) {
                        bool searchRangeDesired = buttonTagStr == "Desired";
                        // Skips recording when the position already has the computed minimum for
                        // the chosen range.
                        if (EditPosition.MinimumFacings(searchRangeDesired) != EditPosition.LinearFacings) {
                            var doingObj = EditPosition.MinimumFacingsDoing(searchRangeDesired);
                            doingObj.DoingDo(false);
                            Undos.Add(doingObj);
                            Redos.Clear();
                            UpdateScreen();
                        }
                    }
                }
            } catch (Exception error) {MainWindow.SharedApp.ProcessError(error);}
        }

        private void ComboBox_MerchStyle_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            try {
                if (sender is ComboBox comboSender) {
                    if (comboSender.Tag is string comboBoxTagStr) {
                        var merchStyles = new string[] { "Unit", "Tray", "Case", "Other" };
                        // The tag chooses the cap, side-cap or, by default, the main style. A
                        // stored string's place in merchStyles is its index, so "Unit" is 0 and
                        // "Case" is 2.
                        var currentIndex = comboBoxTagStr switch {
                            "CapMerchStyle" => Array.IndexOf(merchStyles, EditPosition.CapMerchStyle),
                            "SideCapMerchStyle" => Array.IndexOf(merchStyles, EditPosition.SideCapMerchStyle),
                            _ => Array.IndexOf(merchStyles, EditPosition.MerchStyle)
                        };
                        // A change is recorded only when the chosen index differs from the stored
                        // style's index. It then maps back to the string at that place in the
                        // array.
                        if (currentIndex != comboSender.SelectedIndex) {
                            string newValueStr = merchStyles[comboSender.SelectedIndex];
                            var doingObj = EditPosition.MerchandisingStyleDoing(newValueStr, comboBoxTagStr);
                            doingObj.DoingDo(false);
                            Undos.Add(doingObj);
                            Redos.Clear();
                            UpdateScreen();
                        }
                    }
                }
            } catch (Exception error) {MainWindow.SharedApp.ProcessError(error);}
        }
    }
}
