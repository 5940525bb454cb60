/*
 * Edits one position in its own window and keeps a private history of DoingObj changes. Each edit
 * handler gets a DoingObj from the position, applies it with DoingDo(false), appends it to Undos
 * and empties Redos. UndoOne and RedoOne move the newest entry between the two lists, reversing it
 * with DoingDo(true) or reapplying it with DoingDo(false). The green tick hands the kept changes
 * to the planogram document's undo history. The red cross or Escape reverses them newest first.
 * After each change UpdateScreen raises change notices so bound fields redraw, and any exception
 * in a handler goes to MainWindow.SharedApp.ProcessError.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Collections.ObjectModel;

namespace Spanner2 {
    public partial class PositionEditor : Window {
        /// <summary>
        /// Every edit and refresh in this window goes through this position. Its Planogram.Doc also
        /// receives the kept changes when the user accepts.
        /// </summary>
        public PositionObj EditPosition { get; set; }

        /// <summary>
        /// Holds the changes applied in this window, oldest first. The last entry is the one
        /// UndoOne reverses next.
        /// </summary>
        public ObservableCollection<DoingObj> Undos { get; set; }
        /// <summary>
        /// Holds the changes reversed by UndoOne, in the order they were undone. Every new edit
        /// clears it, so redo only follows an unbroken run of undos.
        /// </summary>
        public ObservableCollection<DoingObj> Redos { get; set; }

        public PositionEditor(PositionObj editPosition) {
            InitializeComponent();
            EditPosition = editPosition;
            Undos = new ObservableCollection<DoingObj>();
            Redos = new ObservableCollection<DoingObj>();
            // With the window as its own data context, the markup can reach EditPosition, Undos
            // and Redos by name.
            this.DataContext = this;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e) {
            base.OnMouseLeftButtonDown(e);
            // Lets the user drag the window by pressing the left button anywhere on it that does
            // not handle the press itself.
            this.DragMove();
        }

        private void RedCross_Click(object sender, RoutedEventArgs e) {
            try {
                ExitThis();
            } catch (Exception error) {MainWindow.SharedApp.ProcessError(error);}
        }

        private void GreenTick_Click(object sender, RoutedEventArgs e) {
            try {
                // Copies the local changes into the document's undo history, oldest first, so it
                // holds them in the order they were applied. Entries in Redos are not passed on.
                foreach (var doingObj in Undos) EditPosition.Planogram.Doc.AddUndo(doingObj);
                this.Close();
            } catch (Exception error) {MainWindow.SharedApp.ProcessError(error);}
        }

        private void ExitThis() {
            // Reversing newest first matters when changes touch the same value. If facings went 3
            // to 4 and then 4 to 6, undoing 6 to 4 before 4 to 3 returns the position to 3.
            // Entries already in Redos were reversed by UndoOne and are left alone.
            foreach (var dObj in Undos.Reverse()) dObj.DoingDo(true);
            this.Close();
        }

        /// <summary>
        /// Escape cancels the whole session, Ctrl+Z undoes one step and Ctrl+Y redoes one. Either
        /// Ctrl key counts, and all other keys are ignored.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e) {
            try {
                if (e.Key == Key.Escape) ExitThis();
                else if (e.Key == Key.Z && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))) UndoOne();
                else if (e.Key == Key.Y && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))) RedoOne();
            } catch (Exception error) {MainWindow.SharedApp.ProcessError(error);}
        }

        private void Button_UnReDo_Click(object sender, RoutedEventArgs e) {
            try {
                if (sender is Button buttonSender) {
                    if (buttonSender.Tag is string buttonTagStr) {
                        // Any string tag other than "Undo" is treated as redo. A button without a
                        // string tag does nothing.
                        if (buttonTagStr == "Undo") UndoOne();
                        else RedoOne();
                    }
                }
            } catch (Exception error) {MainWindow.SharedApp.ProcessError(error);}
        }

        /// <summary>
        /// Takes the newest applied change, reverses it and moves it to the redo list. It does
        /// nothing when Undos is empty.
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
        /// Mirrors UndoOne: it reapplies the most recently undone change and puts it back at the
        /// end of Undos, so Ctrl+Z straight after Ctrl+Y reverses that same change again.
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
        /// Raises change notices for six properties of the position whose shown values can shift
        /// after an edit, so their bindings read them again. LinearFacings is not in this list,
        /// which is why the facing buttons raise it themselves.
        /// </summary>
        private void UpdateScreen() {
            EditPosition.CallPropertyChanged("ObjectDescription");
            EditPosition.CallPropertyChanged("X");
            EditPosition.CallPropertyChanged("Y");
            EditPosition.CallPropertyChanged("AllPositionsUnitsStock");
            EditPosition.CallPropertyChanged("DaysCover");
            EditPosition.CallPropertyChanged("InventoryModel");
        }

        /// <summary>
        /// Commits a typed value when a box loses focus, using the bound property name to pick the
        /// field. Text that does not parse, is out of range or equals the current value records
        /// nothing. LinearFacings must be at least 1 and the other fields at least 0. For example,
        /// "0" in the facings box is ignored, while "0" in MaxStack is recorded if the stored value
        /// differs.
        /// </summary>
        private void TextBox_LostFocus(object sender, RoutedEventArgs e) {
            try {
                if (sender is TextBox textBoxSender)
                {
                    var bindingExpression = textBoxSender.GetBindingExpression(TextBox.TextProperty);
                    if (bindingExpression != null)
                    {
                        // This is the property the box's binding resolves to at run time, which
                        // lets one handler serve every numeric box.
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
                                        // No helper on the position is used here. The change is
                                        // built directly with the old count as referenceObject1,
                                        // the new count as referenceObject2 and the position as
                                        // its target.
                                        var doingObj = new DoingObj(EditPosition.Planogram.Doc) { doingAction = "Change Side Cap Linear Facings", referenceObject1 = EditPosition.SideCapLinearFacings, referenceObject2 = newSideCapLinearFacings, targetObject = EditPosition };
                                        doingObj.DoingDo(false);
                                        Undos.Add(doingObj);
                                        Redos.Clear();
                                    }
                                }
                                break;
                        }
                    }
                    // Pulls the text back from the bound property so the box shows the position's
                    // current value, for example the old number again after a rejected entry.
                    bindingExpression.UpdateTarget();
                    UpdateScreen();
                }
            } catch (Exception error) {MainWindow.SharedApp.ProcessError(error);}
        }

        private void Button_ReduceFacings_Click(object sender, RoutedEventArgs e) {
            try {
                // Stopping at 1 means a click never takes facings below one, the same floor the
                // text box keeps.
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
        /// Each click records its own change, so three clicks need three undos to go back.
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
                        // Only the exact tag "Desired" sets this flag, which is passed to both
                        // MinimumFacings and MinimumFacingsDoing. Any other string tag passes
                        // false.
                        bool searchRangeDesired = buttonTagStr == "Desired";
                        // The change is recorded only when the computed minimum differs from the
                        // current facings, so a click that would change nothing leaves no empty
                        // undo step.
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
                    // The tag picks the style property this box controls: "CapMerchStyle",
                    // "SideCapMerchStyle", or the main MerchStyle for any other string.
                    if (comboSender.Tag is string comboBoxTagStr) {
                        // Each style's place in this array is its combo index. With MerchStyle
                        // "Tray" the current index is 1, and picking index 2 records a change to
                        // "Case". A stored style missing from the array gives -1, so any selection
                        // then counts as different.
                        var merchStyles = new string[] { "Unit", "Tray", "Case", "Other" };
                        var currentIndex = comboBoxTagStr switch {
                            "CapMerchStyle" => Array.IndexOf(merchStyles, EditPosition.CapMerchStyle),
                            "SideCapMerchStyle" => Array.IndexOf(merchStyles, EditPosition.SideCapMerchStyle),
                            _ => Array.IndexOf(merchStyles, EditPosition.MerchStyle)
                        };
                        // When the selection already matches the stored style, nothing is recorded
                        // and the history stays unchanged.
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

        private void ComboBox_Orientation_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            try {
                if (sender is ComboBox comboSender) {
                    var bindingExpression = comboSender.GetBindingExpression(Selector.SelectedIndexProperty);
                    if (bindingExpression != null) {
                        // Looks up the bound property on PositionObj by reflection and reads its
                        // value from the position, so the selection can be compared with the
                        // stored int without naming the property.
                        var resolvedProperty = typeof(PositionObj).GetProperty(bindingExpression.ResolvedSourcePropertyName);
                        if (resolvedProperty != null) {
                            var value = resolvedProperty.GetValue(EditPosition);
                            // If the property is missing or does not hold an int, nothing is
                            // recorded, but the selection is still refreshed below.
                            if (value != null && value is int valueInt) {
                                if (comboSender.SelectedIndex != valueInt) {
                                    DoingObj? doingObj = null;
                                    // CapOrientation and SideCapOrientation have their own
                                    // setters. Any other bound name falls to SetOrientation.
                                    switch (bindingExpression.ResolvedSourcePropertyName) {
                                        case "CapOrientation":
                                            doingObj = EditPosition.SetCapOrientation(comboSender.SelectedIndex);
                                            break;
                                        case "SideCapOrientation":
                                            doingObj = EditPosition.SetSideCapOrientation(comboSender.SelectedIndex);
                                            break;
                                        default:
                                            doingObj = EditPosition.SetOrientation(comboSender.SelectedIndex);
                                            break;
                                    }
                                    if (doingObj != null) {
                                        doingObj.DoingDo(false);
                                        Undos.Add(doingObj);
                                        Redos.Clear();
                                        UpdateScreen();
                                    }
                                }
                            }
                        }
                    }
                    // Resets the selection from the bound property so the box matches the position
                    // after the change or after an ignored pick.
                    bindingExpression.UpdateTarget();
                }
            } catch (Exception error) {MainWindow.SharedApp.ProcessError(error);}
        }

        private void ComboBox_SideCapPlacement_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            try {
                if (sender is ComboBox comboSender) {
                    // Index 1 means the side cap sits to the right. Index 0, or -1 when nothing is
                    // selected, means it does not.
                    bool isToRight = comboSender.SelectedIndex == 1;
                    if (isToRight != EditPosition.SideCapToRight) {
                        // Only the new placement is stored in the change, as referenceObject1. No
                        // old value is held.
                        var doingObj = new DoingObj(EditPosition.Planogram.Doc) { doingAction = "Change Side Cap Placement", referenceObject1 = isToRight, targetObject = EditPosition };
                        doingObj.DoingDo(false);
                        Undos.Add(doingObj);
                        Redos.Clear();
                        UpdateScreen();
                    }
                }
            } catch (Exception error) {MainWindow.SharedApp.ProcessError(error);}
        }
    }
}
