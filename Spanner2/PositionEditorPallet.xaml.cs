/*
 * Edits one pallet position in a draggable window, applying each change to the model at once and
 * keeping a local undo and redo history for the session. Most input handlers check the new value
 * against the fitting's flow, build or obtain a DoingObj, apply it with DoingDo(false), append it
 * to Undos and clear Redos. UpdateScreen then raises change notifications so bound controls reread
 * the position. Some side-cap changes are recorded by the position itself into the document's undo
 * list, and the window copies that new entry at index 0 into its own list. Confirming passes
 * unrecorded entries to the document, while cancelling reverts every local entry newest first and
 * removes each from the document's list before closing.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace Spanner2
{
    /// <summary>
    /// Interaction logic for PositionEditorPallet.xaml
    /// </summary>
    public partial class PositionEditorPallet : Window
    {
        /// <summary>
        /// The position being edited; the handlers read and change it directly, and most also reach
        /// EditPosition.Fitting and EditPosition.Planogram.Doc, so those must be set before the
        /// window is used.
        /// </summary>
        public PositionObj EditPosition { get; set; }
        /// <summary>
        /// Changes applied in this session, oldest first; the last entry is the one UndoOne reverts
        /// next and ExitThis reverts first.
        /// </summary>
        public ObservableCollection<DoingObj> Undos { get; set; }
        /// <summary>
        /// Entries reverted by UndoOne, with the last one the next to reapply; every new edit
        /// clears it, so redo only continues an unbroken run of undos.
        /// </summary>
        public ObservableCollection<DoingObj> Redos { get; set; }

        /// <summary>
        /// Maps the fitting's flow name to the same 0 to 5 order that
        /// ComboBox_PalletType_SelectionChanged uses to turn an index back into a name, so the two
        /// stay in step; a missing position, missing fitting or unrecognised flow gives -1. For
        /// example "Split Column" gives 3, and choosing index 3 in the pallet type box sets "Split
        /// Column" again.
        /// </summary>
        public int FlowIndex { get { return EditPosition == null || EditPosition.Fitting == null ? -1 
                        : EditPosition.Fitting.Flow == "Block" ? 0
                        : EditPosition.Fitting.Flow == "Row/Column" ? 1
                        : EditPosition.Fitting.Flow == "Split Row" ? 2
                        : EditPosition.Fitting.Flow == "Split Column" ? 3
                        : EditPosition.Fitting.Flow == "Brick" ? 4
                        : EditPosition.Fitting.Flow == "Pinwheel" ? 5
                        : -1; } }

        /// <summary>
        /// Both history lists start empty for each window, so undo and redo here reach only changes
        /// made in this window, not earlier document history.
        /// </summary>
        public PositionEditorPallet(PositionObj editPosition)
        {
            this.InitializeComponent();
            this.EditPosition = editPosition;
            this.Undos = new ObservableCollection<DoingObj>();
            this.Redos = new ObservableCollection<DoingObj>();
            // Using the window itself as DataContext lets bindings on it resolve against its own
            // properties such as EditPosition, FlowIndex, Undos and Redos.
            this.DataContext = this;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // A left press that reaches this override starts moving the window with the mouse
            // until the button is released.
            this.DragMove();
        }

        /// <summary>
        /// Closing with this button discards the session's changes through ExitThis.
        /// </summary>
        private void RedCross_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.ExitThis();
            }
            catch (Exception ex)
            {
                // The exception is passed to the shared error handler instead of escaping the
                // event; the window stays open because Close is not reached.
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Confirming hands each local change that the document has not already recorded to the
        /// document's history in the order it was made, so the document can undo them later. The
        /// changes were already applied and are not run again here.
        /// </summary>
        private void GreenTick_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                foreach (DoingObj doUndo in this.Undos)
                {
                    // Entries copied in from the document's list by the side-cap handlers are
                    // already there and are skipped so they are not added twice; directly applied
                    // entries, and entries undone and then redone here, are not in the document's
                    // list and are added.
                    if (!this.EditPosition.Planogram.Doc.Undos.Contains(doUndo))
                    {
                        this.EditPosition.Planogram.Doc.AddUndo(doUndo);
                    }
                }
                // Redos goes away with the window, so changes undone here and not redone stay
                // undone.
                this.Close();
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Reverts the session: walking Undos newest first undoes each change in the opposite order
        /// to how it was applied, so each reversal starts from the state its change left behind.
        /// Each entry is also taken out of the document's undo list, which covers the side-cap
        /// entries recorded there as they happened.
        /// </summary>
        private void ExitThis()
        {
            foreach (DoingObj doUndo in this.Undos.Reverse())
            {
                doUndo.DoingDo(true);
                this.EditPosition.Planogram.Doc.Undos.Remove(doUndo);
            }
            this.Close();
        }

        /// <summary>
        /// Escape cancels like the red cross; Z or Y with either Ctrl key held undoes or redoes one
        /// step. Other keys do nothing here.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.Escape)
                {
                    this.ExitThis();
                }
                else if (e.Key == Key.Z && (Keyboard.IsKeyDown(Key.RightCtrl) || Keyboard.IsKeyDown(Key.LeftCtrl)))
                {
                    this.UndoOne();
                }
                else if (e.Key == Key.Y && (Keyboard.IsKeyDown(Key.RightCtrl) || Keyboard.IsKeyDown(Key.LeftCtrl)))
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
        /// One handler serves both history buttons: a Tag of "Undo" undoes, any other string Tag
        /// redoes, and a button without a string Tag does nothing.
        /// </summary>
        private void Button_UnReDo_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button button)
                {
                    if (button.Tag is string tag)
                    {
                        if (tag == "Undo")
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
        /// Reverts the newest local change with DoingDo(true) and moves it onto Redos. It also
        /// removes the entry from the document's undo list, since a side-cap entry may have been
        /// recorded there when applied; GreenTick_Click adds it back if it is redone. Does nothing
        /// when Undos is empty.
        /// </summary>
        private void UndoOne()
        {
            if (this.Undos.Count > 0)
            {
                DoingObj lastUndo = this.Undos.Last();
                lastUndo.DoingDo(true);
                this.EditPosition.Planogram.Doc.Undos.Remove(lastUndo);
                this.Undos.Remove(lastUndo);
                this.Redos.Add(lastUndo);
                this.UpdateScreen();
            }
        }

        /// <summary>
        /// Reapplies the newest undone change with DoingDo(false) and returns it to Undos; it is
        /// not put back in the document's list here, which is left to confirmation.
        /// </summary>
        private void RedoOne()
        {
            if (this.Redos.Count > 0)
            {
                DoingObj lastRedo = this.Redos.Last();
                lastRedo.DoingDo(false);
                this.Redos.Remove(lastRedo);
                this.Undos.Add(lastRedo);
                this.UpdateScreen();
            }
        }

        /// <summary>
        /// Raises change notifications for the position's displayed values so bound controls reread
        /// them after a change made outside their own binding; properties not named here are not
        /// refreshed by this method.
        /// </summary>
        private void UpdateScreen()
        {
            this.EditPosition.CallPropertyChanged("ObjectDescription");
            this.EditPosition.CallPropertyChanged("X");
            this.EditPosition.CallPropertyChanged("Y");
            this.EditPosition.CallPropertyChanged("AllPositionsUnitsStock");
            this.EditPosition.CallPropertyChanged("DaysCover");
            this.EditPosition.CallPropertyChanged("InventoryModel");
            this.EditPosition.CallPropertyChanged("LinearFacings");
            this.EditPosition.CallPropertyChanged("RearFacings");
            this.EditPosition.CallPropertyChanged("SideCapLinearFacings");
            this.EditPosition.CallPropertyChanged("SideCapRearFacings");
            this.EditPosition.CallPropertyChanged("UnitsStock");
            this.EditPosition.CallPropertyChanged("DaysCover");
        }

        /// <summary>
        /// Commits a typed number when a box loses focus. The bound source property name picks the
        /// rule; text that is not an integer, a value outside the rule, or a value equal to the
        /// current one changes nothing. Accepted values are applied at once, pushed onto Undos, and
        /// clear Redos.
        /// </summary>
        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is TextBox textBox)
                {
                    if (textBox.GetBindingExpression(TextBox.TextProperty) is BindingExpression bindingExp)
                    {
                        // A parse failure skips every rule but still reaches UpdateTarget below,
                        // so the box is reset.
                        if (int.TryParse(textBox.Text, out int numValue))
                        {
                            switch (bindingExp.ResolvedSourcePropertyName)
                            {
                                case "LinearFacings":
                                    // At least one linear facing is required; zero or negative
                                    // input is ignored.
                                    if (numValue > 0 && numValue != this.EditPosition.LinearFacings)
                                    {
                                        DoingObj undo = this.EditPosition.LinearFacingsDoing(numValue);
                                        undo.DoingDo(false);
                                        this.Undos.Add(undo);
                                        this.Redos.Clear();
                                    }
                                    break;
                                case "MaxStack":
                                    // The three maximum limits accept zero and upward.
                                    if (numValue >= 0 && numValue != this.EditPosition.MaxStack)
                                    {
                                        DoingObj undo = this.EditPosition.SetMaxStack(numValue);
                                        undo.DoingDo(false);
                                        this.Undos.Add(undo);
                                        this.Redos.Clear();
                                    }
                                    break;
                                case "MaxBack":
                                    if (numValue >= 0 && numValue != this.EditPosition.MaxBack)
                                    {
                                        DoingObj undo = this.EditPosition.SetMaxBack(numValue);
                                        undo.DoingDo(false);
                                        this.Undos.Add(undo);
                                        this.Redos.Clear();
                                    }
                                    break;
                                case "MaxCaps":
                                    if (numValue >= 0 && numValue != this.EditPosition.MaxCaps)
                                    {
                                        DoingObj undo = this.EditPosition.SetMaxCaps(numValue);
                                        undo.DoingDo(false);
                                        this.Undos.Add(undo);
                                        this.Redos.Clear();
                                    }
                                    break;
                                case "SideCapLinearFacings":
                                    if (numValue >= 0 && numValue != this.EditPosition.SideCapLinearFacings)
                                    {
                                        // The flow reshapes the typed value before it is compared
                                        // again, so the result may differ from what was typed or
                                        // fall back to the current count and record nothing.
                                        switch (this.EditPosition.Fitting.Flow)
                                        {
                                            // Block allows no side cap, so any entry becomes 0.
                                            case "Block":
                                                numValue = 0;
                                                break;
                                            // Split Column keeps at least one side-cap facing.
                                            case "Split Column":
                                                numValue = Math.Max(1, numValue);
                                                break;
                                            // Brick allows only 0 or 1; typing 5 gives 1.
                                            case "Brick":
                                                numValue = Math.Max(0, Math.Min(1, numValue));
                                                break;
                                            // Pinwheel needs at least one side-cap facing and at
                                            // most as many as fit across the linear row, with
                                            // MinimumSeparation between facings. Example:
                                            // FacingWidth(0) of 300 with 3 linear facings and
                                            // separation 10 gives plWidth 3*300 + 2*10 = 920; with
                                            // FacingWidth(2) of 300 the limit is 1 + (920 - 300) /
                                            // (300 + 10) = 3, so typing 5 becomes 3.
                                            case "Pinwheel":
                                                if (numValue < 1)
                                                {
                                                    numValue = 1;
                                                }
                                                long plWidth = this.EditPosition.FacingWidth(0) * this.EditPosition.LinearFacings
                                                    + (this.EditPosition.LinearFacings - 1) * this.EditPosition.Fitting.MinimumSeparation;
                                                long capPlWidth = this.EditPosition.FacingWidth(2);
                                                numValue = Math.Min(numValue, 1 + Convert.ToInt32((plWidth - capPlWidth) / (capPlWidth + this.EditPosition.Fitting.MinimumSeparation)));
                                                break;
                                        }

                                        // Flows outside the switch keep the typed value. The
                                        // second comparison is needed because clamping can bring
                                        // the value back to the current count.
                                        if (numValue != this.EditPosition.SideCapLinearFacings)
                                        {
                                            // This change is built directly as a DoingObj holding
                                            // the old count in referenceObject1 and the new one in
                                            // referenceObject2, rather than through a helper on
                                            // the position.
                                            DoingObj doUndo = new DoingObj(this.EditPosition.Planogram.Doc)
                                            {
                                                doingAction = "Change Side Cap Linear Facings",
                                                referenceObject1 = this.EditPosition.SideCapLinearFacings,
                                                referenceObject2 = numValue,
                                                targetObject = this.EditPosition,
                                            };
                                            doUndo.DoingDo(false);
                                            this.Undos.Add(doUndo);
                                            this.Redos.Clear();
                                        }
                                    }
                                    break;
                                case "RearFacings":
                                    // A typed rear count is applied only when willResetRearFacing
                                    // ends up true. Block, Split Row and Pinwheel accept any
                                    // non-negative value; Row/Column is not listed, so a typed
                                    // value there is not applied and UpdateTarget puts the current
                                    // count back.
                                    if (numValue >= 0 && numValue != this.EditPosition.RearFacings)
                                    {
                                        bool willResetRearFacing = false;
                                        switch (this.EditPosition.Fitting.Flow)
                                        {
                                            case "Block":
                                            case "Split Row":
                                            case "Pinwheel":
                                                willResetRearFacing = true;
                                                break;
                                            // Split Column caps the rear count at how many
                                            // FacingDepth(0) depths fit along the side-cap column.
                                            // Example: FacingDepth(2) 300 with 2 side-cap rear
                                            // facings and back separation 10 gives scLength 610;
                                            // with FacingDepth(0) 300 the limit is 1 + (610 - 300)
                                            // / (300 + 10) = 2, so 2 is accepted and 3 is not.
                                            case "Split Column":
                                                long scLength = this.EditPosition.FacingDepth(2) * this.EditPosition.SideCapRearFacings
                                                    + (this.EditPosition.SideCapRearFacings - 1) * this.EditPosition.Fitting.BackSeparation;
                                                long plDepth = this.EditPosition.FacingDepth(0);
                                                willResetRearFacing = numValue <= 1 + Convert.ToInt32((scLength - plDepth) / (plDepth + this.EditPosition.Fitting.BackSeparation));
                                                break;
                                            // Brick with no side cap accepts a value above
                                            // 2*linear - 2 that is either exactly 2*linear or odd.
                                            // With 3 linear facings, 5, 6, 7 and 9 are accepted
                                            // while 4 and 8 are not; with a side cap present every
                                            // typed value is refused.
                                            case "Brick":
                                                if (this.EditPosition.SideCapLinearFacings <= 0)
                                                {
                                                    willResetRearFacing = (numValue == this.EditPosition.LinearFacings * 2 || numValue % 2 == 1)
                                                        && numValue > this.EditPosition.LinearFacings * 2 - 2;
                                                }
                                                break;
                                        }

                                        if (willResetRearFacing && numValue != this.EditPosition.RearFacings)
                                        {
                                            DoingObj undo = this.EditPosition.RearFacingsDoing(numValue);
                                            undo.DoingDo(false);
                                            this.Undos.Add(undo);
                                            this.Redos.Clear();
                                        }
                                    }
                                    break;
                                case "SideCapRearFacings":
                                    if (numValue >= 0 && numValue != this.EditPosition.SideCapRearFacings)
                                    {
                                        // Side-cap rear facings are editable only in Split Row,
                                        // with at least one. The position records its own undo
                                        // entry in the document's list, so the first entry is read
                                        // before and after and a new entry is recognised by
                                        // reference and mirrored into Undos. If the call records
                                        // nothing, the first entry is unchanged and the local
                                        // lists stay as they were.
                                        if (this.EditPosition.Fitting.Flow == "Split Row" && numValue >= 1)
                                        {
                                            DoingObj lastUndo = null;
                                            if (this.EditPosition.Planogram.Doc.Undos.Count > 0)
                                            {
                                                lastUndo = this.EditPosition.Planogram.Doc.Undos[0];
                                            }
                                            this.EditPosition.ChangeSideCapRearFacingsAddUndo(numValue);
                                            if (this.EditPosition.Planogram.Doc.Undos.Count > 0)
                                            {
                                                if (lastUndo == null || this.EditPosition.Planogram.Doc.Undos[0] != lastUndo)
                                                {
                                                    this.Undos.Add(this.EditPosition.Planogram.Doc.Undos[0]);
                                                    this.Redos.Clear();
                                                }
                                            }
                                        }
                                    }
                                    break;
                            }
                        }
                        // Rereading the source puts the model's current value back in the box,
                        // replacing rejected, clamped or unparsable text.
                        bindingExp.UpdateTarget();
                        this.UpdateScreen();
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Steps one count down from the buttons; the Tag picks the count: L linear, R rear, SCL
        /// side-cap linear and SCR side-cap rear facings. Each case refuses the step when it would
        /// leave a count the flow does not allow. UpdateScreen runs afterwards even when nothing
        /// changed.
        /// </summary>
        private void Button_ReduceFacings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button button)
                {
                    if (button.Tag is string tag)
                    {
                        bool willDo = true;
                        DoingObj doingFacings;
                        int adjustRearFacings;
                        switch (tag)
                        {
                            case "L":
                                // Linear facings never drop below 1.
                                if (this.EditPosition.LinearFacings > 1)
                                {
                                    doingFacings = this.EditPosition.LinearFacingsDoing(this.EditPosition.LinearFacings - 1);
                                    doingFacings.DoingDo(false);
                                    this.Undos.Add(doingFacings);
                                    this.Redos.Clear();
                                }
                                break;
                            case "R":
                                if (this.EditPosition.RearFacings > 1)
                                {
                                    // The step starts as a decrease of one, and some Brick cases
                                    // make it two.
                                    adjustRearFacings = -1;
                                    switch (this.EditPosition.Fitting.Flow)
                                    {
                                        // Row/Column and Split Row keep the rear count above the
                                        // side-cap depth measured in FacingDepth(0) units, rounded
                                        // half away from zero and at least 1. Example:
                                        // FacingDepth(2) 500 and FacingDepth(0) 200 give 2.5,
                                        // rounded to 3, so reducing is allowed from 4 down to 3
                                        // but not below.
                                        case "Row/Column":
                                        case "Split Row":
                                            willDo = this.EditPosition.RearFacings > Math.Max(1,
                                                Convert.ToInt32(Math.Round((double)this.EditPosition.FacingDepth(2) / (double)this.EditPosition.FacingDepth(0), MidpointRounding.AwayFromZero)));
                                            break;
                                        case "Brick":
                                            if (this.EditPosition.SideCapLinearFacings > 0)
                                            {
                                                // With a side cap, Brick steps by 2 and only from
                                                // above 3, so 5 becomes 3 and 3 stays.
                                                willDo = this.EditPosition.RearFacings > 3;
                                                adjustRearFacings--;
                                            }
                                            else if (this.EditPosition.LinearFacings == 1)
                                            {
                                                // With one linear facing, Brick steps by 1 and stops
                                                // at 2.
                                                willDo = this.EditPosition.RearFacings > 2;
                                            }
                                            else if (this.EditPosition.RearFacings != this.EditPosition.LinearFacings * 2 + 1)
                                            {
                                                // Unless the count is exactly 2*linear + 1, which
                                                // skips this branch with willDo still true and steps
                                                // by 1, the step is allowed from 2*linear upward, by
                                                // 1 at 2*linear and by 2 above it. With 3 linear
                                                // facings: 7 goes to 6, 6 goes to 5, 9 goes to 7,
                                                // and 5 cannot be reduced.
                                                willDo = this.EditPosition.RearFacings >= this.EditPosition.LinearFacings * 2;
                                                if (this.EditPosition.RearFacings > this.EditPosition.LinearFacings * 2)
                                                {
                                                    adjustRearFacings--;
                                                }
                                            }
                                            break;
                                    }
                                    // Flows not listed above reduce by one while the count is
                                    // above 1.
                                    if (willDo)
                                    {
                                        doingFacings = this.EditPosition.RearFacingsDoing(this.EditPosition.RearFacings + adjustRearFacings);
                                        doingFacings.DoingDo(false);
                                        this.Undos.Add(doingFacings);
                                        this.Redos.Clear();
                                    }
                                }
                                break;
                            case "SCL":
                                if (this.EditPosition.Fitting.Flow == "Split Column" || this.EditPosition.Fitting.Flow == "Brick" || this.EditPosition.Fitting.Flow == "Pinwheel")
                                {
                                    // The decrement is attempted only while the count stays within
                                    // what the flow allows.
                                    willDo = this.EditPosition.SideCapLinearFacings > (this.EditPosition.Fitting.Flow == "Brick" ? 0 : 1);
                                    // Reading the document's first entry before the call, as in
                                    // the typed side-cap rule, lets a new entry from
                                    // ChangeSideCapLinearFacingsAddUndo be spotted afterwards;
                                    // when willDo is false nothing is recorded and the comparison
                                    // finds no change.
                                    DoingObj lastUndo = null;
                                    if (this.EditPosition.Planogram.Doc.Undos.Count > 0)
                                    {
                                        lastUndo = this.EditPosition.Planogram.Doc.Undos[0];
                                    }
                                    if (willDo)
                                    {
                                        this.EditPosition.ChangeSideCapLinearFacingsAddUndo(this.EditPosition.SideCapLinearFacings - 1);
                                    }
                                    if (this.EditPosition.Planogram.Doc.Undos.Count > 0)
                                    {
                                        if (lastUndo == null || this.EditPosition.Planogram.Doc.Undos[0] != lastUndo)
                                        {
                                            this.Undos.Add(this.EditPosition.Planogram.Doc.Undos[0]);
                                            this.Redos.Clear();
                                        }
                                    }
                                }
                                break;
                            case "SCR":
                                // Side-cap rear facings reduce only in Split Row and never below
                                // 1.
                                if (this.EditPosition.Fitting.Flow == "Split Row" && this.EditPosition.SideCapRearFacings > 1)
                                {
                                    DoingObj lastUndo = null;
                                    if (this.EditPosition.Planogram.Doc.Undos.Count > 0)
                                    {
                                        lastUndo = this.EditPosition.Planogram.Doc.Undos[0];
                                    }
                                    this.EditPosition.ChangeSideCapRearFacingsAddUndo(this.EditPosition.SideCapRearFacings - 1);
                                    if (this.EditPosition.Planogram.Doc.Undos.Count > 0)
                                    {
                                        if (lastUndo == null || this.EditPosition.Planogram.Doc.Undos[0] != lastUndo)
                                        {
                                            this.Undos.Add(this.EditPosition.Planogram.Doc.Undos[0]);
                                            this.Redos.Clear();
                                        }
                                    }
                                }
                                break;
                        }
                    }
                }
                this.UpdateScreen();
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Steps one count up from the buttons, with the same Tag names as
        /// Button_ReduceFacings_Click. Linear facings, and rear facings outside Brick, have no
        /// upper bound here.
        /// </summary>
        private void Button_IncreaseFacings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button button)
                {
                    if (button.Tag is string tag)
                    {
                        DoingObj doingFacings;
                        switch (tag)
                        {
                            case "L":
                                doingFacings = this.EditPosition.LinearFacingsDoing(this.EditPosition.LinearFacings + 1);
                                doingFacings.DoingDo(false);
                                this.Undos.Add(doingFacings);
                                this.Redos.Clear();
                                break;
                            case "R":
                                // Brick normally steps by 2. The exceptions are a position with
                                // no side cap and exactly 2*linear-1 or 2*linear rear facings,
                                // which steps by 1 to 2*linear or 2*linear+1. Each step keeps the count within
                                // the values the Brick reduce and typed-value rules accept.
                                if (this.EditPosition.Fitting.Flow == "Brick")
                                {
                                    if (this.EditPosition.SideCapLinearFacings <= 0 && (this.EditPosition.RearFacings == this.EditPosition.LinearFacings * 2 - 1 || this.EditPosition.RearFacings == this.EditPosition.LinearFacings * 2))
                                    {
                                        doingFacings = this.EditPosition.RearFacingsDoing(this.EditPosition.RearFacings + 1);
                                        doingFacings.DoingDo(false);
                                        this.Undos.Add(doingFacings);
                                        this.Redos.Clear();
                                    }
                                    else
                                    {
                                        doingFacings = this.EditPosition.RearFacingsDoing(this.EditPosition.RearFacings + 2);
                                        doingFacings.DoingDo(false);
                                        this.Undos.Add(doingFacings);
                                        this.Redos.Clear();
                                    }
                                }
                                else
                                {
                                    doingFacings = this.EditPosition.RearFacingsDoing(this.EditPosition.RearFacings + 1);
                                    doingFacings.DoingDo(false);
                                    this.Undos.Add(doingFacings);
                                    this.Redos.Clear();
                                }
                                break;
                            case "SCL":
                                // Split Column increases without limit, Brick only from 0 to 1,
                                // and Pinwheel only while one more side-cap facing still fits
                                // across the linear row. Example: FacingWidth(0) 300 with 3 linear
                                // facings and separation 10 spans 920; with FacingWidth(2) 300 and
                                // 2 side-cap facings the new span is 3*300 + 2*10 = 920, which
                                // fits, while the next step needs 1230 and is refused, matching
                                // the typed Pinwheel limit of 3.
                                if (this.EditPosition.Fitting.Flow == "Split Column" || 
                                    (this.EditPosition.Fitting.Flow == "Brick" && this.EditPosition.SideCapLinearFacings < 1) ||
                                    (this.EditPosition.Fitting.Flow == "Pinwheel" && 
                                        this.EditPosition.FacingWidth(2) * (this.EditPosition.SideCapLinearFacings + 1) + this.EditPosition.SideCapLinearFacings * this.EditPosition.Fitting.MinimumSeparation
                                            <= this.EditPosition.FacingWidth(0) * this.EditPosition.LinearFacings + (this.EditPosition.LinearFacings - 1) * this.EditPosition.Fitting.MinimumSeparation))
                                {
                                    DoingObj lastUndo = null;
                                    if (this.EditPosition.Planogram.Doc.Undos.Count > 0)
                                    {
                                        lastUndo = this.EditPosition.Planogram.Doc.Undos[0];
                                    }
                                    this.EditPosition.ChangeSideCapLinearFacingsAddUndo(this.EditPosition.SideCapLinearFacings + 1);
                                    if (this.EditPosition.Planogram.Doc.Undos.Count > 0)
                                    {
                                        if (lastUndo == null || this.EditPosition.Planogram.Doc.Undos[0] != lastUndo)
                                        {
                                            this.Undos.Add(this.EditPosition.Planogram.Doc.Undos[0]);
                                            this.Redos.Clear();
                                        }
                                    }
                                }
                                break;
                            case "SCR":
                                // Side-cap rear facings increase only in Split Row; the new entry
                                // is detected in the document's list the same way as above.
                                if (this.EditPosition.Fitting.Flow == "Split Row")
                                {
                                    DoingObj lastUndo = null;
                                    if (this.EditPosition.Planogram.Doc.Undos.Count > 0)
                                    {
                                        lastUndo = this.EditPosition.Planogram.Doc.Undos[0];
                                    }
                                    this.EditPosition.ChangeSideCapRearFacingsAddUndo(this.EditPosition.SideCapRearFacings + 1);
                                    if (this.EditPosition.Planogram.Doc.Undos.Count > 0)
                                    {
                                        if (lastUndo == null || this.EditPosition.Planogram.Doc.Undos[0] != lastUndo)
                                        {
                                            this.Undos.Add(this.EditPosition.Planogram.Doc.Undos[0]);
                                            this.Redos.Clear();
                                        }
                                    }
                                }
                                break;
                        }
                    }
                }
                this.UpdateScreen();
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// One handler serves several boxes; the Tag picks which style is compared, and any Tag
        /// other than the two cap names compares the main style. The Tag is also passed on to
        /// MerchandisingStyleDoing.
        /// </summary>
        private void ComboBox_MerchStyle_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (sender is ComboBox comboBox)
                {
                    if (comboBox.Tag is string tag)
                    {
                        // Index i of the box selects merchStyles[i].
                        string[] merchStyles = { "Unit", "Tray", "Case", "Other" };
                        int indexValue;
                        switch (tag)
                        {
                            case "CapMerchStyle":
                                indexValue = Array.IndexOf(merchStyles, this.EditPosition.CapMerchStyle);
                                break;
                            case "SideCapMerchStyle":
                                indexValue = Array.IndexOf(merchStyles, this.EditPosition.SideCapMerchStyle);
                                break;
                            default:    
                                indexValue = Array.IndexOf(merchStyles, this.EditPosition.MerchStyle);
                                break;
                        }
                        // A cleared selection of -1 is ignored. A current style not in the list
                        // gives -1 from IndexOf, so any real selection counts as a change.
                        // Example: current "Tray" gives 1; choosing index 2 records a change to
                        // "Case".
                        if (comboBox.SelectedIndex >= 0 && indexValue != comboBox.SelectedIndex)
                        {
                            string merchStyle = merchStyles[comboBox.SelectedIndex];
                            DoingObj undo = this.EditPosition.MerchandisingStyleDoing(merchStyle, tag);
                            undo.DoingDo(false);
                            this.Undos.Add(undo);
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
        /// Reads the bound property by reflection so one handler can serve every orientation box;
        /// only an int property value is compared with the selected index.
        /// </summary>
        private void ComboBox_Orientation_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (sender is ComboBox comboBox)
                {
                    if (comboBox.GetBindingExpression(ComboBox.SelectedIndexProperty) is BindingExpression bindingExp)
                    {
                        if (typeof(PositionObj).GetProperty(bindingExp.ResolvedSourcePropertyName) is System.Reflection.PropertyInfo property)
                        {
                            var value = property.GetValue(this.EditPosition);
                            if (value != null && value is int positionOrientation)
                            {
                                if (comboBox.SelectedIndex != positionOrientation)
                                {
                                    DoingObj undo = null;
                                    // Any bound name other than the two cap names is treated as
                                    // the main orientation. A setter that returns null records
                                    // nothing.
                                    switch (bindingExp.ResolvedSourcePropertyName)
                                    {
                                        case "CapOrientation":
                                            undo = this.EditPosition.SetCapOrientation(comboBox.SelectedIndex);
                                            break;
                                        case "SideCapOrientation":
                                            undo = this.EditPosition.SetSideCapOrientation(comboBox.SelectedIndex);
                                            break;
                                        default:
                                            undo = this.EditPosition.SetOrientation(comboBox.SelectedIndex);
                                            break;
                                    }
                                    if (undo != null)
                                    {
                                        undo.DoingDo(false);
                                        this.Undos.Add(undo);
                                        this.Redos.Clear();
                                        this.UpdateScreen();
                                    }
                                }
                            }
                        }
                        // Resetting the target from the model puts back a selection that was
                        // refused. If this changes SelectedIndex the handler runs again, finds the
                        // index equal to the property and records nothing.
                        bindingExp.UpdateTarget();
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        private void ComboBox_SideCapPlacement_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (sender is ComboBox comboBox)
                {
                    // Index 1 places the side cap to the right; every other index, including a
                    // cleared selection, means left.
                    bool positionSideCapToRight = comboBox.SelectedIndex == 1;
                    if (positionSideCapToRight != this.EditPosition.SideCapToRight)
                    {
                        // The entry carries the new placement in referenceObject1 and the position
                        // as its target.
                        DoingObj undo = new DoingObj(this.EditPosition.Planogram.Doc)
                        {
                            doingAction = "Change Side Cap Placement",
                            referenceObject1 = positionSideCapToRight,
                            targetObject = this.EditPosition,
                        };
                        undo.DoingDo(false);
                        this.Undos.Add(undo);
                        this.Redos.Clear();
                        this.UpdateScreen();
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        private void ComboBox_PalletType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (sender is ComboBox comboBox)
                {
                    // Only the six known indexes are handled; the names follow the FlowIndex
                    // order.
                    if (comboBox.SelectedIndex >= 0 && comboBox.SelectedIndex < 6)
                    {
                        string pType = comboBox.SelectedIndex switch
                        {
                            0 => "Block",
                            1 => "Row/Column",
                            2 => "Split Row",
                            3 => "Split Column",
                            4 => "Brick",
                            5 => "Pinwheel",
                            _ => string.Empty,
                        };
                        if (pType != this.EditPosition.Fitting.Flow)
                        {
                            // SetFlow may return null, in which case nothing is applied or
                            // recorded.
                            DoingObj undo = this.EditPosition.Fitting.SetFlow(pType);
                            if (undo != null)
                            {
                                undo.DoingDo(false);
                                this.Undos.Add(undo);
                                this.Redos.Clear();
                                this.UpdateScreen();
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

        private void ComboBox_PalletOrientation2_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (sender is ComboBox comboBox && comboBox.SelectedItem != null)
                {
                    // Items in this box are pairs whose first value is the orientation index;
                    // items of any other type are ignored.
                    if (comboBox.SelectedItem is Tuple<int, string> item)
                    {
                        if (this.EditPosition.SideCapOrientation != item.Item1)
                        {
                            // The entry stores the old index in index1 and the new one in index2,
                            // and doingReference marks it as a side-cap orientation change.
                            DoingObj undo = new DoingObj(this.EditPosition.Planogram.Doc)
                            {
                                doingAction = "Change Orientation",
                                targetObject = this.EditPosition,
                                index1 = this.EditPosition.SideCapOrientation,
                                index2 = item.Item1,
                                doingReference = "Side Cap Orientation",
                            };
                            undo.DoingDo(false);
                            this.Undos.Add(undo);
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
