/*
 * Edits one FittingObj in a window. Each change made through the text boxes, combo boxes, notch
 * buttons, colour pickers, checkbox and image context menu is wrapped in a DoingObj, applied at
 * once with DoingDo(false) and appended to the window's own Doings list. UndoOne and RedoOne move
 * DoingObj instances between Doings and ReDoings, and any new edit clears ReDoings. The green tick
 * passes the collected Doings, oldest first, to the planogram document's undo stack. The red cross
 * or Escape reverses them newest first before closing. After most changes the handler refreshes
 * the sending control's binding and raises ObjectDescription, so the window shows the fitting's
 * stored values rather than the raw input.
 */
using System;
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

namespace Spanner2 {


    /// <summary>
    ///  This is the window used to edit Fittings of any type
    /// </summary>
    public partial class PegboardEditor : Window {

        /// <summary> Gets or Sets the Fitting this Window will edit </summary>
        public FittingObj EditPegboard { get; set; }

        // -- Undo/Redo --

        /// <summary> Gets or Sets the Doings locla to this Window </summary>
        public ObservableCollection<DoingObj> Doings { get; set; }

        /// <summary> Gets or Sets the Re Doings locla to this Window </summary>
        public ObservableCollection<DoingObj> ReDoings { get; set; }

        // -- Display Properties --

        /// <summary> Gets the index of the Flow for display in the combo box </summary>
        public int FlowIndex {
            // Maps the fitting's Flow string to a combo box position, in the same order
            // FlowFromIndex uses. An unrecognised Flow gives -1, which a WPF selector shows as no
            // selection.
            get {
                switch (EditPegboard.Flow) {
                    case "Left to Right": { return 0; }
                    case "Right to Left": { return 1; }
                    case "Spread Even": { return 2; }
                    case "Facings": { return 3; }
                    case "Manual": { return 4; }
                    default: { return -1; }
                }
            }
        }

        /// <summary> Gets the index of the Fitting Type for display in the combo box </summary>
        public int TypeIndex { get { return EditPegboard.FittingType == "Pegboard" ? 0 : 1; } }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="fitting">The Fitting to Edit</param>
        public PegboardEditor(FittingObj fitting) {
            InitializeComponent();
            // Initialise non-model properties
            EditPegboard = fitting;
            // Both lists start empty, so nothing done before this window opened can be undone from
            // here.
            Doings = [];
            ReDoings = [];
            // DataContext is assigned last, after EditPegboard and both lists exist, so bindings
            // against this window find them set when they evaluate.
            DataContext = this;
        }

        /// <summary>
        /// Mouse Down standard override to enable window dragging
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e) {
            base.OnMouseLeftButtonDown(e);
            // Lets the window be dragged by pressing the left button anywhere a child control does
            // not handle the press itself.
            DragMove();
        }

        /// <summary>
        /// Handles User click on the red X (not Cancel, just hte X)
        /// This lets the user exit the dialogue without changing anything
        /// </summary>
        private void RedCross_Click(object sender, RoutedEventArgs e) {
            try {
                // Leaves through ExitThis, which reverses every change made in this window, so the
                // fitting returns to its state when the window opened.
                ExitThis();
            } catch ( Exception ex ) {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        ///  Exits the current Window, undoing all current doings (value changes) and issuing no more undos
        /// </summary>
        private void ExitThis() {
            // Undo all the Doings local to this window -- do this just to release the non-primitive lists
            foreach (DoingObj doing in Doings.Reverse()) {
                // Reverse walks newest to oldest, so each DoingDo(true) restores the old value its
                // DoingObj recorded. Example: Height 100 to 120, then 120 to 150, must revert 150
                // to 120 and then 120 to 100; the other order would end at 120.
                doing.DoingDo(true);
            }
            Close(); // Closing this won't result in pegboard Redraw -> exactly what we want
        }

        /// <summary>
        /// Handles the User Clicking the green Tick
        /// Copy all the local doings up into planogram and pass them to the undo stack
        /// </summary>
        private void GreenTick_Click(object sender, RoutedEventArgs e) {
            try {
                // Each DoingObj was already applied by DoingDo(false) when it was created. Here
                // they are only passed to the document's undo stack, in creation order.
                foreach (DoingObj doing in Doings) {
                    EditPegboard.Planogram.Doc.AddUndo(doing);
                }
                Close();
            } catch ( Exception ex ) {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        ///  Get the TextBox Text PropertyInfo of a TextBox
        /// </summary>
        /// <param name="textBox">TextBox to process</param>
        /// <returns>PropertyInfo of TextBox Text or Null</returns>
        private PropertyInfo? TextBoxTextProperty(TextBox textBox) {
            // Reads the live binding on Text rather than a control name, so one LostFocus handler
            // can serve every measurement TextBox.
            BindingExpression bindingExpression = textBox.GetBindingExpression(TextBox.TextProperty);
            if (bindingExpression != null && !string.IsNullOrEmpty(bindingExpression.ResolvedSourcePropertyName)) {
                // Looks up the bound name on FittingObj by reflection. The result is null when the
                // name is not a public property of FittingObj, and also when the TextBox has no
                // binding.
                return typeof(FittingObj).GetProperty(bindingExpression.ResolvedSourcePropertyName);
            }
            return null;
        }

        /// <summary>
        /// Works out what physical value was changed via the _Description TextBox and takes appropriate action
        /// </summary>
        private void TextBox_Physical_LostFocus(object sender, RoutedEventArgs e) {
            try {
                if (sender is TextBox textBox) {
                    // The property behind the TextBox decides both which value is compared and
                    // which validation rule applies below.
                    PropertyInfo? propInfo = TextBoxTextProperty(textBox);
                    if (propInfo != null) {
                        // Converts the typed text from display units into the application's
                        // internal long measurement. All comparisons and stored values use that
                        // internal unit.
                        long newvalue = EditPegboard.Planogram.Doc.App.PhysicalMeasurementToSpannerMeasurement(textBox.Text);
                        object? propValue = propInfo.GetValue(EditPegboard);
                        // Only properties holding a long take part, and an unchanged value makes
                        // no DoingObj. Tabbing through a box without editing therefore leaves the
                        // undo list alone.
                        if (propValue != null && propValue is long propValueNumber && propValueNumber != newvalue) {
                            // The Fitting Property value has changed -> create a Doing
                            bool doEntry = true;
                            // These defaults hold for any property not named in the switch below:
                            // the action is a position change and the reference is the raw
                            // property name.
                            string doAction = "Change Position";
                            string doReference = propInfo.Name;
                            // Groups properties by the rule a new value must meet; a rejected
                            // value creates no DoingObj. Example: typing 0 into Height gives
                            // doEntry false, while 0 into Riser is accepted.
                            switch (propInfo.Name) {
                                case "Height":
                                case "Width":
                                case "Depth":
                                case "MaxMerchHeight":
                                case "ArmDepth":
                                case "Arm Depth":
                                case "XHoleOffset":
                                case "YHoleOffset":
                                case "XHoleSeparation":
                                case "YHoleSeparation":
                                case "X2HoleOffset":
                                case "Y2HoleOffset":
                                case "X2HoleSeparation":
                                case "Y2HoleSeparation": {
                                    // Must be > 0
                                    doEntry = newvalue > 0;
                                    doAction = "Change Dimension";
                                    // The reference is the property name spaced at its capitals
                                    // for display; the DoingObj still targets the same fitting.
                                    doReference = SpannerFunctions.SpaceByCapitals(doReference);
                                    break;
                                }
                                case "Riser":
                                // Zero is allowed here. Unlike the other dimension groups, the
                                // reference keeps the unspaced property name.
                                case "MaxMerchDepth": {
                                    // Must be >= 0
                                    doEntry = newvalue >= 0;
                                    doAction = "Change Dimension";
                                    break;
                                }
                                // These offsets have no range check, so negative values are
                                // accepted; only the action and the reference change.
                                case "YOffset":
                                case "ZOffset": {
                                    doAction = "Change Dimension";
                                    doReference = SpannerFunctions.SpaceByCapitals(doReference);
                                    break;
                                }
                                // Separations, border thickness and minimum facing width may be
                                // zero but not negative.
                                case "EdgeSeparation":
                                case "BackSeparation":
                                case "BorderThickness":
                                case "MinimumSeparation":
                                case "MinimumFacingWidth": {
                                    // Must be >= 0
                                    doAction = "Change Dimension";
                                    doEntry = newvalue >= 0;
                                    doReference = SpannerFunctions.SpaceByCapitals(doReference);
                                    break;
                                }
                            }
                            // When a rule fails, the old value stays, the redo list is untouched
                            // and the TextBox is reset below.
                            if (doEntry) {
                                // long1 holds the old value and long2 the new, so DoingDo can
                                // apply either direction. positionsDetails is read before the
                                // change is applied, so it records the planogram's positions as
                                // they were.
                                DoingObj doing = new(EditPegboard.Planogram.Doc) {
                                    doingAction = doAction,
                                    long1 = propValueNumber,
                                    long2 = newvalue,
                                    targetObject = EditPegboard,
                                    doingReference = doReference,
                                    positionsDetails = EditPegboard.Planogram.PositionsDetails(),
                                };
                                // Applies the change now so the window shows it at once; the lists
                                // only record it.
                                doing.DoingDo(false);
                                Doings.Add(doing);
                                // A new edit clears the redo list, because a redone DoingObj would
                                // apply values recorded against a state that no longer exists.
                                ReDoings.Clear();
                            }
                        }
                    }
                    // Update TextBox binding so that Text shows standard measurement again
                    textBox.GetBindingExpression(TextBox.TextProperty)!.UpdateTarget();
                    // Runs whether or not a change was made. Together with the UpdateTarget above,
                    // it replaces invalid or unchanged input with the fitting's formatted value.
                    EditPegboard.CallPropertyChanged("ObjectDescription");
                }
            } catch ( Exception ex ) {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Handles the Up and Down notch "Move" buttons and defines the Doing action for the notch change
        /// </summary>
        private void Button_ChangeNotch_Click(object sender, RoutedEventArgs e) {
            try {
                // Notch moves need the bay's notch layout, so nothing happens when the fitting has
                // no bay.
                if (EditPegboard.Bay() != null) {
                    if (sender is Button changeNotch) {
                        // The Tag holds the direction. Only the exact string "Down" moves down;
                        // any other non-null Tag moves up.
                        string buttonParameters = changeNotch.Tag as string;
                        if (buttonParameters != null) {
                            // Works out, as a fraction, which notch the top of the fitting sits
                            // on. Example: NotchOffset 50, NotchSeparation 25 and TopOfFitting 150
                            // give 4; TopOfFitting 160 gives 4.4.
                            double notchIndex = (EditPegboard.TopOfFitting - EditPegboard.Bay().NotchOffset) / (double)EditPegboard.Bay().NotchSeparation;
                            long newY;
                            // A whole notchIndex means the top is exactly on a notch, so the move
                            // steps one full notch. Example: 4 with Up gives notch 5 at 50 + 5 ×
                            // 25 = 175; with Height 30, newY is 145, so newY plus Height lands on
                            // the notch.
                            if (notchIndex == Math.Round(notchIndex)) {
                                // At a notch now
                                long newIndex = (long)Math.Round(notchIndex) + (buttonParameters == "Down" ? -1L : 1L);
                                newY = EditPegboard.Bay().NotchOffset + newIndex * EditPegboard.Bay().NotchSeparation - EditPegboard.Height;
                            } else {
                                // Not currently at a notch - so help finding the corresponding notch position depending on whether down or up has been clicked
                                long newIndex = buttonParameters == "Down" ? (long)Math.Floor(notchIndex) : (long)Math.Ceiling(notchIndex);
                                // Off a notch, Down snaps to the notch below and Up to the notch
                                // above, instead of stepping a whole notch. Example: 4.4 with Down
                                // floors to 4, giving 150 − 30 = 120; with Up it ceils to 5,
                                // giving 145.
                                newY = EditPegboard.Bay().NotchOffset + newIndex * EditPegboard.Bay().NotchSeparation - EditPegboard.Height;
                            }
                            // No DoingObj is made when the computed Y is zero or negative, and no
                            // message is shown.
                            if (newY > 0) {
                                // Changes Y directly, with "Y" as the reference and the old and
                                // new values in long1 and long2.
                                DoingObj doing = new(EditPegboard.Planogram.Doc) {
                                    doingAction = "Change Position",
                                    long1 = EditPegboard.Y,
                                    long2 = newY,
                                    targetObject = EditPegboard,
                                    doingReference = "Y",
                                    positionsDetails = EditPegboard.Planogram.PositionsDetails(),
                                };
                                doing.DoingDo(false);
                                Doings.Add(doing);
                                ReDoings.Clear();
                                EditPegboard.CallPropertyChanged("ObjectDescription");
                            }
                        }
                    }
                }
            } catch ( Exception ex ) {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Handles the direct input into the Notch Index box
        /// </summary>
        private void TextBox_NotchIndex_LostFocus(object sender, RoutedEventArgs e) {
            try {
                if (sender is TextBox textBox) {
                    // Only whole non-negative numbers are used. Other text is dropped, and the
                    // binding refresh below restores the shown index.
                    if (int.TryParse(textBox.Text, out int intValue)) {
                        if (intValue >= 0) {
                            double notchIndex = (EditPegboard.TopOfFitting - EditPegboard.Bay().NotchOffset) / (double)EditPegboard.Bay().NotchSeparation;
                            long newY;
                            // newY places the fitting so that newY plus Height equals notch
                            // intValue. Example: offset 50, separation 25, Height 30 and index 3
                            // give 50 + 75 − 30 = 95.
                            if (notchIndex == Math.Round(notchIndex)) {
                                // At a notch now
                                newY = EditPegboard.Bay().NotchOffset + intValue * EditPegboard.Bay().NotchSeparation - EditPegboard.Height;
                            } else {
                                newY = EditPegboard.Bay().NotchOffset + intValue * EditPegboard.Bay().NotchSeparation - EditPegboard.Height;
                            }
                            // As with the Move buttons, a zero or negative Y is not applied.
                            if (newY > 0) {
                                DoingObj doing = new(EditPegboard.Planogram.Doc) {
                                    doingAction = "Change Position",
                                    long1 = EditPegboard.Y,
                                    long2 = newY,
                                    targetObject = EditPegboard,
                                    doingReference = "Y",
                                    positionsDetails = EditPegboard.Planogram.PositionsDetails(),
                                };
                                doing.DoingDo(false);
                                Doings.Add(doing);
                                ReDoings.Clear();
                                EditPegboard.CallPropertyChanged("ObjectDescription");
                            }
                        }
                    }
                    // Update TextBoxes binding so that Text shows edited value again
                    textBox.GetBindingExpression(TextBox.TextProperty)!.UpdateTarget();
                }
            } catch ( Exception ex ) {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Handles the Angle values Text Box changes
        /// </summary>
        private void TextBox_Angle_LostFocus(object sender, RoutedEventArgs e) {
            try {
                if (sender is TextBox textBox) {
                    // The Tag names which angle this box edits and is also stored as the DoingObj
                    // reference.
                    if (textBox.Tag is string angleChange) {
                        // Strips any degree sign before parsing with the current culture's number
                        // format. Unparsable text makes no change.
                        if (double.TryParse(textBox.Text.Replace("°", string.Empty), out double enteredValue)) {
                            // Angles are held as hundredths of a degree. Example: 12.5° becomes
                            // 1250 and −45° becomes −4500.
                            int intValue = (int)Math.Round(enteredValue * 100);
                            // Boundary checks
                            int currentAngle = 0;
                            int currentRight = 0;
                            // isValid starts true, and only the range checks below clear it.
                            bool isValid = true;
                            switch (angleChange) {
                                case "Slope": {
                                    // Slope accepts −45° to 45° inclusive. The current right angle
                                    // is read alongside the down angle so the DoingObj carries
                                    // both.
                                    if (intValue >= -4500 && intValue <= 4500) {
                                        currentAngle = EditPegboard.AngleDown;
                                        currentRight = EditPegboard.AngleRight;
                                    } else { isValid = false; }
                                    break;
                                }
                                case "Merchandising Angle": {
                                    // The merchandising angle must lie strictly between 45° and
                                    // 135°, so exactly 45° or 135° is rejected. currentRight stays
                                    // 0 in this case.
                                    if (intValue > 4500 && intValue < 13500) {
                                        currentAngle = EditPegboard.MerchandiseAngle;
                                    } else { isValid = false; }
                                    break;
                                }
                            }
                            // Are we changing the value?
                            if (isValid) {
                                // A Doing is added even when the entered angle equals the current
                                // one.
                                DoingObj doing = new(EditPegboard.Planogram.Doc) {
                                    doingAction = "Change Angle",
                                    referenceObject1 = currentAngle,
                                    referenceObject2 = intValue,
                                    referenceObject3 = currentRight,
                                    targetObject = EditPegboard,
                                    doingReference = angleChange,
                                };
                                // The angles travel in referenceObject1 to referenceObject3 as
                                // ints, rather than in long1 and long2.
                                doing.DoingDo(false);
                                Doings.Add(doing);
                                ReDoings.Clear();
                                EditPegboard.CallPropertyChanged("ObjectDescription");
                            }
                        }
                        // Update TextBoxes binding so that Text shows edited value again
                        textBox.GetBindingExpression(TextBox.TextProperty)!.UpdateTarget();
                    }
                }
            } catch ( Exception ex ) {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Converts the index from the flow combo box into the strig used in the flows logic
        /// </summary>
        /// <param name="indx">Combobox's current selected index</param>
        /// <returns>String value for the desired flow</returns>
        public string FlowFromIndex(int indx) {
            // Inverse of FlowIndex. Any index outside 0 to 4, including −1 for no selection, gives
            // an empty string.
            switch (indx) {
                case 0: { return "Left to Right"; }
                case 1: { return "Right to Left"; }
                case 2: { return "Spread Even"; }
                case 3: { return "Facings"; }
                case 4: { return "Manual"; }
                default: { return string.Empty; }
            }
        }


        /// <summary>
        /// Creates a DoingObj for a change of Flow for the fitting
        /// </summary>
        private void ComboBox_Flow_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            try {
                if (sender is ComboBox flowCB) {
                    // Get the string value for the type of Flow to be switched to
                    DoingObj? doing = EditPegboard.SetFlow(FlowFromIndex(flowCB.SelectedIndex));
                    if (doing != null) {  // will be null if no change occurred
                        doing.DoingDo(false);
                        Doings.Add(doing);
                        ReDoings.Clear();
                    }
                    // Update ComboBox binding so that Text shows standard measurement again
                    flowCB.GetBindingExpression(Selector.SelectedIndexProperty)!.UpdateTarget();
                    // The SelectedIndex binding was refreshed just above from FlowIndex, so a
                    // choice that made no change puts the combo box back to the fitting's actual
                    // flow.
                    EditPegboard.CallPropertyChanged("ObjectDescription");
                }
            } catch ( Exception ex ) {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Creates a DoingObj for a change between Pegboard and multi-position pegboard
        /// </summary>
        /// <remarks>
        /// It is possible that none of these Properties actually changes when the user switches the ComboID index because the other two properties are causing the type to not change
        /// In that case, ChangePegboardTypeDoing will return null
        /// </remarks>
        private void ComboBox_Type_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            try {
                if (sender is ComboBox typeCB) {
                    // Index 0 asks for "Pegboard" and any other index for "Pegboard Multi",
                    // matching TypeIndex.
                    DoingObj? doing = EditPegboard.ChangePegboardTypeDoing(typeCB.SelectedIndex == 0 ? "Pegboard" : "Pegboard Multi");
                    if (doing != null) {  // will be null if no type change is actually occurring (eg change from pegboard multi with more than 1 wide/high to standard pegboard)
                        doing.DoingDo(false);
                        Doings.Add(doing);
                        ReDoings.Clear();
                    }
                    // Update ComboBox binding so that Text shows standard measurement again
                    typeCB.GetBindingExpression(Selector.SelectedIndexProperty)!.UpdateTarget();
                    // The binding refresh above makes the combo box show the stored FittingType
                    // again when ChangePegboardTypeDoing returned null.
                    EditPegboard.CallPropertyChanged("ObjectDescription");
                }
            } catch ( Exception ex ) {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Handles the Undo and Redo buttons clicked
        /// </summary>
        private void Button_UndoRedo_Click(object sender, RoutedEventArgs e) {
            try {
                if (sender is Button button) {
                    // The Tag picks the action: "Undo" undoes, and any other non-null string
                    // redoes.
                    string undoRedo = button.Tag as string;
                    if (undoRedo != null) {
                        if (undoRedo == "Undo") {
                            UndoOne();
                        } else {
                            RedoOne();
                        }
                    }
                }
            } catch ( Exception ex ) {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Undoes the last Doing, if there is one
        /// </summary>
        private void UndoOne() {
            // Undo and redo move the same DoingObj between the two lists, so a change can be
            // undone and redone repeatedly without building new objects.
            if (Doings.Count > 0) {
                DoingObj currentDo = Doings.Last();
                // DoingDo(true) reverses the change before the DoingObj moves to ReDoings, which
                // then ends with the most recently undone doing.
                currentDo.DoingDo(true);
                ReDoings.Add(currentDo);
                Doings.Remove(currentDo);
                EditPegboard.CallPropertyChanged("ObjectDescription");
                UpdateTree(this); // Because the TextBoxes etc aren't notified of the Key Binding main parameter changing
            }
        }

        /// <summary>
        /// Redoes the last ReDoing, if there is one
        /// </summary>
        private void RedoOne() {
            // Does nothing when there is nothing to redo, so Ctrl+Y with an empty list has no
            // effect.
            if (ReDoings.Count > 0) {
                // Takes the most recently undone doing, so successive redos replay changes in
                // their original order.
                DoingObj currentRedo = ReDoings.Last();
                currentRedo.DoingDo(false);
                Doings.Add(currentRedo);
                ReDoings.Remove(currentRedo);
                EditPegboard.CallPropertyChanged("ObjectDescription");
                UpdateTree(this); // Because the TextBoxes etc aren't notified of the Key Binding main parameter changing
            }
        }

        /// <summary>
        /// OK using Window KeyDown so that we can handle escape key regardless of where the focus is on the window
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e) {
            try {
                // Escape cancels the same way as the red cross, reversing all local changes.
                if (e.Key == Key.Escape) {
                    ExitThis();
                } else if (e.Key == Key.Z) {
                    // Ctrl is read from the keyboard state because KeyDown reports only the Z key
                    // itself. Z without Ctrl is ignored.
                    if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) {
                        UndoOne();
                    }
                } else if (e.Key == Key.Y) {
                    if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) {
                        RedoOne();
                    }
                }
            } catch ( Exception ex ) {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Handles the user changing any of the _ColourPickers
        /// </summary>
        private void ColourPicker_ColourChanged(object sender, RoutedEventArgs e) {
            try {
                if (sender is ColourPicker colourPicker) {
                    // The binding tells which of the fitting's colours this picker edits, so one
                    // handler serves all four pickers.
                    BindingExpression bindingExpression = colourPicker.GetBindingExpression(ColourPicker.ColourProperty);
                    if (bindingExpression != null) {
                        // Stays null when the bound property is not one of the four colour
                        // properties, which leaves the fitting unchanged.
                        string oldColour = null;
                        // Each case reads the fitting's current value for the colour being edited,
                        // before DoingDo replaces it.
                        switch (bindingExpression.ResolvedSourcePropertyName) {
                            case "Colour": { oldColour = EditPegboard.Colour; break; }
                            case "BorderColour": { oldColour = EditPegboard.BorderColour; break; }
                            case "RiserColour": { oldColour = EditPegboard.RiserColour; break; }
                            case "RiserBorderColour": { oldColour = EditPegboard.RiserBorderColour; break; }
                        }
                        // Also skips when the picker's colour equals the stored one, or when the
                        // stored colour is empty.
                        if (!string.IsNullOrEmpty(oldColour) && oldColour != colourPicker.Colour) {
                            // Create a Doing
                            DoingObj doing = new(EditPegboard.Planogram.Doc) {
                                doingAction = "Change Colour",
                                referenceObject1 = oldColour,
                                referenceObject2 = colourPicker.Colour,
                                targetObject = EditPegboard,
                                doingReference = SpannerFunctions.SpaceByCapitals(bindingExpression.ResolvedSourcePropertyName),
                            };
                            doing.DoingDo(false);
                            Doings.Add(doing);
                            ReDoings.Clear();
                            EditPegboard.CallPropertyChanged("ObjectDescription");
                        }
                        // Update Bindings so that Colour shows standard value again and not the value from the picker
                        bindingExpression.UpdateTarget();
                    }
                }
            } catch ( Exception ex ) {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Handles the user clicking any of the image menuitems on the context menu
        /// </summary>
        private void MenuItem_Image_Click(object sender, RoutedEventArgs e) {
            try {
                if (sender is MenuItem menuItem) {
                    if (menuItem.Tag is string fun) {
                        if (menuItem.Parent is ContextMenu contextMenu) {
                            // The clicked item belongs to a context menu attached to an image
                            // Rectangle, and that Rectangle's Tag names the image slot affected.
                            if (contextMenu.PlacementTarget is Rectangle imageRectangle) {
                                if (imageRectangle.Tag is string imageKey) {
                                    switch (fun) {
                                        case "Save": {
                                            // Save, Copy and Edit do nothing when the slot has no
                                            // image.
                                            BitmapSource? bms = CurrentImage(imageKey);
                                            if (bms != null) {
                                                EditPegboard.Planogram.Doc.App.SaveImage(bms);
                                            }
                                            break;
                                        }
                                        case "Edit": {
                                            BitmapSource? bms = CurrentImage(imageKey);
                                            if (bms != null) {
                                                // The editor works on the current image. Only a
                                                // dialog result of true replaces the slot with the
                                                // edited image, through AddImage.
                                                ImageEditor imageEd = new ImageEditor(bms, null, imageKey);
                                                imageEd.Owner = this;
                                                imageEd.ShowDialog();
                                                if (imageEd.DialogResult == true) {
                                                    AddImage(imageKey, imageEd.EditImage);
                                                }
                                            }
                                            break;
                                        }
                                        case "Open": {
                                            // The application's open routine supplies the image; a
                                            // null result leaves the slot as it is.
                                            BitmapSource? bms = EditPegboard.Planogram.Doc.App.OpenImage();
                                            if (bms != null) {
                                                AddImage(imageKey, bms);
                                            }
                                            break;
                                        }
                                        case "Paste": {
                                            // Clipboard.GetImage returns null when the clipboard
                                            // holds no image, in which case nothing is added.
                                            BitmapSource? bms = Clipboard.GetImage();
                                            if (bms != null) {
                                                AddImage(imageKey, bms);
                                            }
                                            break;
                                        }
                                        case "Copy": {
                                            BitmapSource? bms = CurrentImage(imageKey);
                                            if (bms != null) {
                                                Clipboard.SetImage(bms);
                                            }
                                            break;
                                        }
                                        case "Delete": {
                                            // This DoingObj carries only the image key as its
                                            // reference; no old image is set on it here.
                                            DoingObj doing = new(EditPegboard.Planogram.Doc) {
                                                doingAction = "Delete Image",
                                                targetObject = EditPegboard,
                                                doingReference = imageKey,
                                            };
                                            doing.DoingDo(false);
                                            Doings.Add(doing);
                                            ReDoings.Clear();
                                            EditPegboard.CallPropertyChanged("ObjectDescription");
                                            break;
                                        }
                                        case "ImageResources": {
                                            // For the resource submenu, the sender is the parent
                                            // item tagged "ImageResources", while OriginalSource
                                            // is the entry actually clicked. Its Tag is the
                                            // zero-based index set when the menu opened.
                                            if (e.OriginalSource is MenuItem imageResourcesMenuItem) {
                                                object? imageIndex = imageResourcesMenuItem.Tag;
                                                if (imageIndex is int index) {
                                                    // An index beyond the current resource list is
                                                    // ignored.
                                                    if (EditPegboard.Planogram.Doc.ImageResources.Count > index) {
                                                        AddImage(imageKey, EditPegboard.Planogram.Doc.ImageResources[index]);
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
            } catch ( Exception ex ) {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Gets the current image related to an image key
        /// </summary>
        private BitmapSource CurrentImage(string imageKey) {
            // Each key's position in this array is its integer key in the fitting's Images
            // dictionary; AddImage and ContextMenu_Image_Opened use the same order. Example:
            // "Fitting Top" maps to 3.
            string[] imageKeys = { "Shelf Riser", "Fitting Front", "Fitting Right", "Fitting Top", "Fitting Bottom", "Fitting Left" };
            if (imageKeys.Contains(imageKey)) {
                int imageKeyIndex = Array.IndexOf(imageKeys, imageKey);
                // An unknown key and an empty slot both give null, which callers treat as no
                // image.
                if (EditPegboard.Images.ContainsKey(imageKeyIndex)) {
                    return EditPegboard.Images[imageKeyIndex];
                } else { return null; }
            } else { return null; }
        }

        /// <summary>
        /// Issues a Doing for adding an image
        /// </summary>
        private void AddImage(string imageKey, BitmapSource bms) {
            string[] imageKeys = { "Shelf Riser", "Fitting Front", "Fitting Right", "Fitting Top", "Fitting Bottom", "Fitting Left" };
            // Unknown keys are ignored, so no DoingObj is created for a Rectangle whose Tag is not
            // one of the six slots.
            if (imageKeys.Contains(imageKey)) {
                int imageKeyIndex = Array.IndexOf(imageKeys, imageKey);
                // The new image goes in referenceObject2, the field the colour and angle changes
                // use for the new value.
                DoingObj doing = new(EditPegboard.Planogram.Doc) {
                    doingAction = "Add Image",
                    targetObject = EditPegboard,
                    referenceObject2 = bms,
                    doingReference = imageKey,
                };
                doing.DoingDo(false);
                Doings.Add(doing);
                ReDoings.Clear();
                EditPegboard.CallPropertyChanged("ObjectDescription");
            }
        }

        /// <summary>
        /// Handles opening the context menu and enabling and disabling menuitems there
        /// </summary>
        private void ContextMenu_Image_Opened(object sender, RoutedEventArgs e) {
            try {
                // Same slot order as CurrentImage and AddImage.
                string[] imageKeys = { "Shelf Riser", "Fitting Front", "Fitting Right", "Fitting Top", "Fitting Bottom", "Fitting Left" };
                if (sender is ContextMenu contextMenu) {
                    if (contextMenu.PlacementTarget is Rectangle imageRectangle) {
                        if (imageRectangle.Tag is string imageKey) {
                            if (imageKeys.Contains(imageKey)) {
                                int imageKeyIndex = Array.IndexOf(imageKeys, imageKey);
                                // Visibility is set on every opening, so the menu reflects the
                                // current images and clipboard contents.
                                foreach (MenuItem menuItem in contextMenu.Items.OfType<MenuItem>()) {
                                    if (menuItem.Tag is string) {
                                        switch (menuItem.Tag as string) {
                                            case "Save":
                                            case "Copy":
                                            case "Edit":
                                            case "Delete": {
                                                // Actions that need an existing image are hidden
                                                // when the slot is empty.
                                                if (EditPegboard.Images.ContainsKey(imageKeyIndex)) {
                                                    menuItem.Visibility = Visibility.Visible;
                                                } else { menuItem.Visibility = Visibility.Collapsed; }
                                                break;
                                            }
                                            case "Paste": {
                                                // Paste appears only while the clipboard holds an
                                                // image.
                                                if (Clipboard.ContainsImage()) {
                                                    menuItem.Visibility = Visibility.Visible;
                                                } else { menuItem.Visibility = Visibility.Collapsed; }
                                                break;
                                            }
                                            case "ImageResources": {
                                                // With no document image resources, the submenu is
                                                // hidden and its previous items are left in place.
                                                if (EditPegboard.Planogram.Doc.ImageResources.Count > 0) {
                                                    menuItem.Visibility = Visibility.Visible;
                                                    // The submenu is rebuilt from scratch on each
                                                    // opening, so its entries match the document's
                                                    // current image resources.
                                                    menuItem.Items.Clear();
                                                    int number = 1;
                                                    foreach (BitmapSource bms in EditPegboard.Planogram.Doc.ImageResources) {
                                                        // Tag holds the zero-based index that
                                                        // MenuItem_Image_Click uses, while the label shows
                                                        // number, counted from 1.
                                                        MenuItem newMenuItem = new() {
                                                            Tag = number - 1,
                                                            Header = new Image() { Source = bms, MaxHeight = 16, MaxWidth = 200 },
                                                        };
                                                        TextBlock textBlock = new() {
                                                            Text = number.ToString(),
                                                            Margin = new Thickness(2, 0, 0, 0),
                                                            Width = 20,
                                                            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                                                            TextAlignment = System.Windows.TextAlignment.Center,
                                                        };
                                                        // The entry whose image is the one currently in this
                                                        // slot is shown in bold on green.
                                                        if (EditPegboard.Images.ContainsKey(imageKeyIndex)) {
                                                            // Is this bms the one that is currently being displayed?
                                                            if (EditPegboard.Images[imageKeyIndex] == bms) {
                                                                textBlock.FontWeight = System.Windows.FontWeights.Bold;
                                                                textBlock.Foreground = Brushes.MintCream;
                                                                textBlock.Background = Brushes.Green;
                                                            }
                                                        }
                                                        // Shrinks the label as the number grows so it fits
                                                        // the 20-wide icon: size 8 from 100 up, 10 from 10
                                                        // to 99.
                                                        if (number >= 100) {
                                                            textBlock.FontSize = 8;
                                                        } else if (number >= 10) {
                                                            textBlock.FontSize = 10;
                                                        } // else defaults to 12
                                                        newMenuItem.Icon = textBlock;
                                                        menuItem.Items.Add(newMenuItem);
                                                        number++;
                                                    }
                                                } else {
                                                    menuItem.Visibility = Visibility.Collapsed;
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
            } catch ( Exception ex ) {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Filter the content of the Clashes CollectionViewSource.
        /// Note that this doesn't filter the actual collection.
        /// </summary>
        private void CollectionViewSource_Clashes_Filter(object sender, FilterEventArgs e) {
            // Each item is a pair of clashing objects.
            Tuple<PhysicalObj, PhysicalObj> currentClash = (Tuple<PhysicalObj, PhysicalObj>)e.Item;
            // A null item is rejected.
            if (currentClash != null) {
                // A clash is kept when either side is this fitting itself, or a position whose
                // Fitting is this fitting. typeIndex is checked before each cast, so the cast
                // matches the object's kind.
                if (currentClash.Item1.typeIndex == PhysicalObj.TypeIndexFitting && (FittingObj)currentClash.Item1 == EditPegboard) {
                    e.Accepted = true;
                } else if (currentClash.Item2.typeIndex == PhysicalObj.TypeIndexFitting && (FittingObj)currentClash.Item2 == EditPegboard) {
                    e.Accepted = true;
                } else if (currentClash.Item1.typeIndex == PhysicalObj.TypeIndexPosition && ((PositionObj)currentClash.Item1).Fitting == EditPegboard) {
                    e.Accepted = true;
                } else if (currentClash.Item2.typeIndex == PhysicalObj.TypeIndexPosition && ((PositionObj)currentClash.Item2).Fitting == EditPegboard) {
                    e.Accepted = true;
                } else { e.Accepted = false; }
            } else { e.Accepted = false; }
        }



        /// <summary>
        /// Recursively updates a TextBox's associated binding in a UIElement's entire visual tree
        /// </summary>
        private void UpdateTree(UIElement uie) {
            // The walk stops at a TextBox without visiting its template children. Children that
            // are not UIElements are skipped, together with their subtrees.
            if (uie != null) {
                if (uie is TextBox textBox) {
                    BindingExpression textBoxBindingExpression = textBox.GetBindingExpression(TextBox.TextProperty);
                    if (textBoxBindingExpression != null) {
                        // UpdateTarget pulls the source value into the TextBox, replacing any text
                        // typed but not yet committed.
                        textBoxBindingExpression.UpdateTarget();
                    }
                } else { // Walk the tree to find any TextBoxes
                    // Walks the visual tree, so only elements currently present in it are reached.
                    int childrenCount = VisualTreeHelper.GetChildrenCount(uie);
                    if (childrenCount > 0) {
                        for (int iIndex = 0; iIndex < childrenCount; iIndex++) {
                            DependencyObject child = VisualTreeHelper.GetChild(uie, iIndex);
                            if (child != null) {
                                if (child is UIElement childUIE) {
                                    // Recurses into every UIElement child, so the whole window is
                                    // visited from the root that UndoOne and RedoOne pass in.
                                    UpdateTree(childUIE);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles change check of ProductReport exclusion
        /// </summary>
        private void CheckBox_ExcludeProductReport_Checking(object sender, RoutedEventArgs e) {
            if (sender is CheckBox productReport) {
                // An indeterminate check state counts as not excluded.
                bool isExcluded = productReport.IsChecked ?? false;
                // Has the fitting's exclusion rule changed?
                if (isExcluded != EditPegboard.ExcludeProductReport && EditPegboard.Planogram != null) {
                    // The reference carries the new state as "Y" or "N". Unlike most handlers
                    // here, ObjectDescription is not raised afterwards.
                    DoingObj doing = new(EditPegboard.Planogram.Doc) {
                        doingAction = "Change Exclude from Product Report",
                        targetObject = EditPegboard,
                        doingReference = isExcluded ? "Y" : "N",
                    };
                    doing.DoingDo(false);
                    Doings.Add(doing);
                    ReDoings.Clear();
                }
            }
        }

    }
}
