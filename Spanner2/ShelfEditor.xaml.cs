/*
 * Edits one shelf fitting in a modal WPF window. Each accepted edit becomes a DoingObj that is
 * applied at once with DoingDo(false) and appended to the local Doings list, and every new edit
 * clears ReDoings. Undo and redo inside the window move entries between the two lists and call
 * DoingDo(true) or DoingDo(false). The green tick hands every recorded doing to the document's
 * undo history. The red cross and Escape reverse them newest-first and close, so the shelf returns
 * to the state it opened with. Most edit handlers finish by re-reading their binding so the
 * control shows the value the shelf really holds, including after a rejected edit.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace Spanner2;

/// <summary>
/// Interaction logic for ShelfEditor.xaml
/// </summary>
public partial class ShelfEditor : Window
{
    /// <summary>
    /// The shelf under edit. Every doing created here targets it, and XAML bindings reach it
    /// through the window's DataContext.
    /// </summary>
    public FittingObj EditShelf { get; set; }

    /// <summary>
    /// Edits applied so far, oldest first. The last entry is the next one undone, by UndoOne or by
    /// ExitThis.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<DoingObj> Doings { get; set; }
    /// <summary>
    /// Edits undone inside this window, with the last entry redone next. Every new edit clears it,
    /// so a redo is never replayed onto a shelf that has since changed in another way.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<DoingObj> ReDoings { get; set; }

    /// <summary>
    /// combobox indexes don't 100% match the flow strings, so use this function to return an index based on the flow string 
    /// </summary>
    public int FlowIndex { get { switch (EditShelf.Flow) {  case "Left to Right": return 0; case "Right to Left": return 1; case "Spread Even": return 2; case "Facings": return 3; case "Manual": return 4; default: return -1; }  } }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="shelf">Shelf to use</param>
    public ShelfEditor(FittingObj shelf)
    {
        InitializeComponent();

        // The shelf object is held by reference, so each DoingDo call below changes it while the
        // window is open.
        EditShelf = shelf;

        // Both lists exist before DataContext is set, so bindings to them resolve to real
        // collections.
        Doings = new System.Collections.ObjectModel.ObservableCollection<DoingObj>();
        ReDoings = new System.Collections.ObjectModel.ObservableCollection<DoingObj>();

        // Binding paths in the XAML resolve against this window, so they can name EditShelf,
        // FlowIndex, Doings or ReDoings.
        DataContext = this;
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        // DragMove needs the left button to be down. Calling it from this override meets that, and
        // presses not handled by a child control let the borderless window be dragged.
        DragMove();
    }

    private void RedCross_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Cancelling: every applied edit is reversed before the window closes.
            ExitThis();

        }
        catch (Exception ex)
        {
            MainWindow.SharedApp.ProcessError(ex);
        }
    }

    /// <summary>
    /// Undo changes made in this editor and close it
    /// </summary>
    private void ExitThis()
    {
        // Enumerable.Reverse buffers a reversed copy, so Doings itself is not reordered. Undoing
        // newest-first returns each value through the states it passed. For example, Height
        // 100→120→150 is undone as 150→120 and then 120→100.
        foreach (DoingObj doing in Doings.Reverse())
        {
            doing.DoingDo(true);
        }

        // These doings were never added to the document's undo list, so a cancelled session leaves
        // no history behind.
        Close();
    }

    /// <summary>
    /// Close down with added undo's
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void GreenTick_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The doings are not run again here, because each one was applied when it was made.
            // They are added in recorded order, so the newest edit ends up as the document's most
            // recent undo. Anything left in ReDoings is dropped.
            foreach (DoingObj doing in Doings)
            {
                EditShelf.Planogram.Doc.AddUndo(doing);
            }

            Close();
        }
        catch (Exception ex)
        {
            MainWindow.SharedApp.ProcessError(ex);
        }
    }

    /// <summary>
    /// Get source property from a textbox binding
    /// </summary>
    /// <param name="textBox"></param>
    /// <returns></returns>
    private PropertyInfo? TextBoxTextProperty(TextBox textBox)
    {
        PropertyInfo? pInfo = null;

        // The TextBox's binding names the shelf property it shows, and that name is looked up on
        // FittingObj. A box bound to Height yields FittingObj.Height.
        var bindingExpression = textBox.GetBindingExpression(TextBox.TextProperty);
        if (bindingExpression != null)
        {
            if (!string.IsNullOrEmpty(bindingExpression.ResolvedSourcePropertyName))
            {
                // GetProperty returns null when FittingObj has no public property of that name,
                // and the caller then records nothing.
                pInfo = typeof(FittingObj).GetProperty(bindingExpression.ResolvedSourcePropertyName);
            }
        }

        return pInfo;
    }


    /// <summary>
    /// Developed this as a method to apply to all physical properties. Left as lots of ifs, because otherwise
    /// there are too many child methods to couple to each physical SpannerBoundSlider. Although if there is a method
    /// per, it would be possible to include in the method the validation applied (e.g. always >0, or >=0), e.g.
    /// plano.SlideYMin
    /// plano.SlideYMax
    /// In any case, need a Physical specific method to manage visualisation of the fact that a value is off limits
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void TextBox_Physical_LostFocus(object sender, RoutedEventArgs e)
    {
        try
        {
            TextBox? tBox = sender as TextBox;
            if (tBox != null)
            {
                PropertyInfo? pInfo = TextBoxTextProperty(tBox);
                if (pInfo != null)
                {
                    // The typed text is turned into the shelf's internal long units, so it can be
                    // compared directly with the current property value.
                    long prop = EditShelf.Planogram.Doc.App.PhysicalMeasurementToSpannerMeasurement(tBox.Text);
                    object? obj = pInfo.GetValue(EditShelf);

                    // Only long-valued properties are handled. Any other type skips the edit and
                    // just gets the refresh below.
                    if (obj != null && obj is long referenceProp)
                    {
                        // An unchanged value records nothing, so tabbing through a field does not
                        // fill the undo list.
                        if (referenceProp != prop)
                        {
                            // Check that the value is within the range max >= min, or min > 0
                            bool okay = true;
                            // Defaults for any property not named in the switch, such as X or Y:
                            // the label is "Change Position", the edit is not validated, and the
                            // raw property name is used.
                            string doing = "Change Position";
                            string pName = pInfo.Name;

                            switch (pInfo.Name)
                            {
                           
                                case "Height":
                                case "Width":
                                case "Depth":
                                case "MaxMerchHeight":
                                    // These must be strictly positive. A Height of 0 is rejected.
                                    okay = prop > 0;
                                    doing = "Change Dimension";
                                    break;

                                case "Riser":
                                case "MaxMerchDepth":
                                    // Zero is allowed here, but a negative value is rejected.
                                    okay = prop >= 0;
                                    doing = "Change Dimension";
                                    break;

                                case "YOffset":
                                case "ZOffset":
                                    doing = "Change Dimension";
                                    // Only these cases and the separation group below pass a
                                    // spaced name as the doing reference. The dimension cases
                                    // above keep the raw property name.
                                    pName = SpannerFunctions.SpaceByCapitals(pName);
                                    break;

                                case "EdgeSeparation":
                                case "BackSeparation":
                                case "MinimumSeparation":
                                case "MinimumFacingWidth":
                                case "BorderThickness":
                                    doing = "Change Dimension";
                                    okay = prop >= 0;
                                    pName = SpannerFunctions.SpaceByCapitals(pName);
                                    break;
                            }

                            // A rejected value records no doing and leaves the shelf unchanged.
                            // The binding refresh after this block puts the old value back in the
                            // box.
                            if (okay)
                            {
                                // long1 keeps the old value and long2 the new one, so the doing
                                // can be applied in either direction. positionsDetails is a
                                // snapshot of the planogram's positions taken before the change.
                                DoingObj doingObj = new DoingObj(EditShelf.Planogram.Doc) 
                                { 
                                    doingAction = doing, 
                                    long1 = referenceProp, 
                                    long2 = prop, 
                                    targetObject = EditShelf, 
                                    doingReference = pName,
                                    positionsDetails = EditShelf.Planogram.PositionsDetails()
                                };
                                // Applied at once so the shelf and every bound control show the
                                // edit while the window stays open.
                                doingObj.DoingDo(false);
                                Doings.Add(doingObj);
                                // A new edit invalidates any pending redo.
                                ReDoings.Clear();
                            }
                        }
                    }
                }

                // If backdoor, need the following code (1 of 3)
                tBox.GetBindingExpression(TextBox.TextProperty).UpdateTarget();

                // Raised by hand so anything bound to ObjectDescription re-reads it after the
                // edit.
                EditShelf.CallPropertyChanged("ObjectDescription");
            }
        }
        catch (Exception ex)
        {
            MainWindow.SharedApp.ProcessError(ex);
        }
    }

    /// <summary>
    /// Change shelf notch
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void Button_ChangeNotch_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A shelf with no bay has no notches, so the buttons do nothing.
            if (EditShelf.Bay() != null)
            {
                Button? button = sender as Button;
                if (button != null)
                {
                    string? tag = button.Tag as string;
                    if (tag != null)
                    {
                        // The position of the shelf top in notch units, kept as a double to detect
                        // a shelf between notches. With NotchOffset 50, NotchSeparation 25 and
                        // TopOfFitting 200, the index is exactly 6.0.
                        double notchIndex = (double)(EditShelf.TopOfFitting - EditShelf.Bay().NotchOffset) / EditShelf.Bay().NotchSeparation;
                        long posY;

                        // On a notch, the shelf steps one notch in the Tag's direction. Any Tag
                        // other than "Down" counts as up. From 6.0, Up gives notch 7, a notch
                        // height of 50 + 7×25 = 225, and Y = 225 − Height.
                        if (notchIndex == Math.Round(notchIndex))
                        {
                            long description = tag == "Down" ? -1 : 1;
                            long newNotch = (long)Math.Round(notchIndex) + description;
                            posY =  EditShelf.Bay().NotchOffset + (newNotch * EditShelf.Bay().NotchSeparation) - EditShelf.Height;
                        }
                        else
                        {
                            // Between notches, Down rounds to the notch below and Up to the notch
                            // above, so the first press snaps to the nearest notch in that
                            // direction. An index of 6.4 gives 6 for Down and 7 for Up.
                            long newNotch = tag == "Down" ? (long)Math.Floor(notchIndex) : (long)Math.Ceiling(notchIndex);
                            posY = EditShelf.Bay().NotchOffset + (newNotch * EditShelf.Bay().NotchSeparation) - EditShelf.Height;
                        }

                        // A move that would put Y at or below zero is ignored, for example
                        // pressing Down at the lowest notch.
                        if (posY > 0)
                        {
                            // The move is recorded as a Y position change from the current Y to
                            // posY, the same way a typed Y edit would be.
                            DoingObj doingObj = new DoingObj(EditShelf.Planogram.Doc) 
                            { 
                                doingAction = "Change Position", 
                                long1 = EditShelf.Y, 
                                long2 = posY, 
                                targetObject = EditShelf, 
                                doingReference = "Y",
                                positionsDetails = EditShelf.Planogram.PositionsDetails()
                            };
                            doingObj.DoingDo(false);
                            Doings.Add(doingObj);
                            ReDoings.Clear();

                            // Raised so ObjectDescription shows the new position. The notch
                            // buttons do not re-read a binding themselves.
                            EditShelf.CallPropertyChanged("ObjectDescription");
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
    /// If the shelf is attached to a bay, this functions enables a user to enter a notch index and move the shelf
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void TextBox_NotchIndex_LostFocus(object sender, RoutedEventArgs e)
    {
        try
        {
            TextBox? tBox = sender as TextBox;
            // Text that is not a whole number, or is negative, changes nothing. The refresh at the
            // end then restores the shown index.
            if (tBox != null)
            {
                // Only allow natural numbers, do nothing if not allowed number 
                if (int.TryParse(tBox.Text, out int newNotch) && newNotch >= 0)
                {
                    // Get currently notch index using same algorithm as the get method for NotchIndex property in FittingObj
                    double notchIndex = (double)(EditShelf.TopOfFitting - EditShelf.Bay().NotchOffset) / EditShelf.Bay().NotchSeparation;

                    // Set to round down shelf up, round up shelf down, and when on the notch, the same whether up or down round as Index is zero based
                    long posY;
                    if (notchIndex == Math.Round(notchIndex))
                    {
                        // Both branches aim the top at the typed notch. With offset 50, separation
                        // 25, Height 30 and notch 4, posY = 50 + 100 − 30 = 120.
                        posY = EditShelf.Bay().NotchOffset + (newNotch * EditShelf.Bay().NotchSeparation) - EditShelf.Height;
                    }
                    else
                    {
                        posY = EditShelf.Bay().NotchOffset + (newNotch * EditShelf.Bay().NotchSeparation) - EditShelf.Height;
                    }

                    // Same lower bound as the notch buttons: a notch that would place Y at or
                    // below zero is ignored.
                    if (posY > 0)
                    {
                        // Recorded as a Y change, so undo returns the shelf to its exact previous
                        // Y even if that was between notches.
                        DoingObj doingObj = new DoingObj(EditShelf.Planogram.Doc) 
                        { 
                            doingAction = "Change Position", 
                            long1 = EditShelf.Y, 
                            long2 = posY, 
                            targetObject = EditShelf,
                            doingReference = "Y",
                            positionsDetails = EditShelf.Planogram.PositionsDetails()
                        };
                        doingObj.DoingDo(false);
                        Doings.Add(doingObj);
                        ReDoings.Clear();

                        EditShelf.CallPropertyChanged("ObjectDescription");
                    }
                }

                // If backdoor, need the following code (2 of 3)
                tBox.GetBindingExpression(TextBox.TextProperty).UpdateTarget();
            }
        }
        catch (Exception ex)
        {
            MainWindow.SharedApp.ProcessError(ex);
        }
    }

    /// <summary>
    /// Angles change, instead of positions and dimensions.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void TextBox_Angle_LostFocus(object sender, RoutedEventArgs e)
    {
        try
        {
            TextBox? tBox = sender as TextBox;
            if (tBox != null)
            {
                // The Tag names which angle the box edits: "Slope" or "Merchandising Angle".
                string? referenceProperty = tBox.Tag as string;
                if (referenceProperty != null)
                {
                    // A trailing degree sign is stripped before parsing, so "12.5°" parses as
                    // 12.5. Unparseable text records nothing but still gets the refresh.
                    if (double.TryParse(tBox.Text.Replace("°", string.Empty), out double newAngle))
                    {
                        // Angles are held as whole hundredths of a degree. 12.5 becomes 1250, and
                        // 12.3456 rounds to 1235.
                        int newAngleInt = (int)Math.Round(newAngle * 100);
                        int referenceAngle = 0;
                        int referenceAngle2 = 0;
                        bool okay = true;

                        // A Tag that matches neither case leaves okay true and both reference
                        // angles at zero.
                        switch (referenceProperty)
                        {
                            case "Slope":
                                // A slope must lie between −45° and 45° inclusive. The current
                                // AngleDown and AngleRight are both captured, so the doing holds
                                // both earlier values.
                                okay = newAngleInt >= -4500 && newAngleInt <= 4500;
                                referenceAngle = EditShelf.AngleDown;
                                referenceAngle2 = EditShelf.AngleRight;
                                break;

                            case "Merchandising Angle":
                                // The merchandising angle must lie strictly between 45° and 135°.
                                // 90° is accepted and 45° is rejected.
                                okay = newAngleInt > 4500 && newAngleInt < 13500;
                                referenceAngle = EditShelf.MerchandiseAngle;
                                break;
                        }

                        if (okay)
                        {
                            // The angles travel as boxed ints in the referenceObject fields,
                            // unlike the position edits, which use long1 and long2.
                            DoingObj doingObj = new DoingObj(EditShelf.Planogram.Doc) { doingAction = "Change Angle", referenceObject1 = referenceAngle, referenceObject2 = newAngleInt, referenceObject3 = referenceAngle2, targetObject = EditShelf, doingReference = referenceProperty };
                            doingObj.DoingDo(false);
                            // Like the other edits, this one clears the redo list.
                            Doings.Add(doingObj);
                            ReDoings.Clear();

                            EditShelf.CallPropertyChanged("ObjectDescription");
                        }
                    }

                    // If backdoor, need the following code (3 of 3)
                    tBox.GetBindingExpression(TextBox.TextProperty).UpdateTarget();
                }
            }
        }
        catch (Exception ex)
        {
            MainWindow.SharedApp.ProcessError(ex);
        }
    }

    /// <summary>
    /// Convert a combobox index to a filling string
    /// </summary>
    /// <param name="indx"></param>
    /// <returns></returns>
    public string FlowFromIndex(int indx)
    {
        switch (indx)
        {
            case 0: return "Left to Right";
            case 1: return "Right to Left";
            case 2: return "Spread Even";
            case 3: return "Facings";
            case 4: return "Manual";
            default: return string.Empty;
        }
    }

    /// <summary>
    /// Change flow of objects on shelf - SpreadEven, Manual, Facings, LeftRight, RightLeft
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void ComboBox_Flow_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        try
        {
            ComboBox? cb = sender as ComboBox;
            if (cb != null)
            {
                // FlowFromIndex turns the selected index into a flow name, and an index with no
                // name (for example −1) becomes an empty string. When SetFlow returns null,
                // nothing is recorded. Otherwise this handler applies the returned doing itself.
                DoingObj? doingObj = EditShelf.SetFlow(FlowFromIndex(cb.SelectedIndex));
                if (doingObj != null)
                {
                    doingObj.DoingDo(false);
                    Doings.Add(doingObj);
                    ReDoings.Clear();
                }

                // Re-reading the SelectedIndex binding makes the box show the shelf's actual flow.
                cb.GetBindingExpression(ComboBox.SelectedIndexProperty).UpdateTarget();

                EditShelf.CallPropertyChanged("ObjectDescription");
            }
        }
        catch (Exception ex)
        {
            MainWindow.SharedApp.ProcessError(ex);
        }
    }

    /// <summary>
    /// Undo Redo button press
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void Button_UndoRedo_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Button? button = sender as Button;
            if (button != null)
            {
                string? tag = button.Tag as string;
                if (tag != null)
                {
                    // Any Tag other than "Undo" performs a redo.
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
    /// Undoes the newest edit: it is reversed with DoingDo(true) and moved to the end of ReDoings,
    /// so RedoOne picks it up first. With Doings [A, B], undoing leaves Doings [A] and ReDoings
    /// [B].
    /// </summary>
    private void UndoOne()
    {
        if (Doings.Count > 0)
        {
            DoingObj doing = Doings.Last();
            doing.DoingDo(true);
            ReDoings.Add(doing);
            Doings.Remove(doing);

            EditShelf.CallPropertyChanged("ObjectDescription");

            // Undo changes shelf values without any TextBox losing focus, so every bound TextBox
            // in the window is refreshed by hand.
            UpdateTree(this as UIElement);
        }
    }

    /// <summary>
    /// Redoes the most recently undone edit by applying it forward and returning it to the end of
    /// Doings. ReDoings is not cleared here, so further redos stay available.
    /// </summary>
    private void RedoOne()
    {
        if (ReDoings.Count > 0)
        {
            DoingObj doing = ReDoings.Last();
            doing.DoingDo(false);
            Doings.Add(doing);
            ReDoings.Remove(doing);

            EditShelf.CallPropertyChanged("ObjectDescription");

            UpdateTree(this as UIElement);
        }
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        try
        {
            if (e.Key == Key.Escape)
            {
                // Escape cancels the same way as the red cross, reversing every edit before
                // closing.
                ExitThis();
            }
            else
            {
                if (e.Key == Key.Z)
                {
                    // Either Ctrl key counts, so Ctrl+Z undoes and Ctrl+Y redoes.
                    if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                    {
                        UndoOne();
                    }
                }
                if (e.Key == Key.Y)
                {
                    if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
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

    private void ColourPicker_ColourChanged(object sender, RoutedEventArgs e)
    {
        try
        {
            ColourPicker? colourPicker = sender as ColourPicker;
            if (colourPicker != null)
            {
                // The picker's binding source name tells which of the shelf's four colours it
                // edits.
                BindingExpression? bindingExpression = colourPicker.GetBindingExpression(ColourPicker.ColourProperty);
                if (bindingExpression != null)
                {
                    string? currentColour = null;

                    // A source property other than these four leaves currentColour null, so
                    // nothing is recorded.
                    switch (bindingExpression.ResolvedSourcePropertyName)
                    {
                        case nameof(EditShelf.Colour): currentColour = EditShelf.Colour; break;
                        case nameof(EditShelf.BorderColour): currentColour = EditShelf.BorderColour; break;
                        case nameof(EditShelf.RiserColour): currentColour = EditShelf.RiserColour; break;
                        case nameof(EditShelf.RiserBorderColour): currentColour = EditShelf.RiserBorderColour; break;
                    }

                    // Nothing is recorded when the shelf's current colour is empty or already
                    // equals the picked one. The target refresh still runs.
                    if (!string.IsNullOrEmpty(currentColour) && currentColour != colourPicker.Colour)
                    {
                        // Old and new colours are kept as objects, so the doing can restore
                        // either. The spaced property name identifies which colour.
                        DoingObj doingObj = new DoingObj(EditShelf.Planogram.Doc) { doingAction = "Change Colour", referenceObject1 = currentColour, referenceObject2 = colourPicker.Colour, targetObject = EditShelf, doingReference = SpannerFunctions.SpaceByCapitals(bindingExpression.ResolvedSourcePropertyName) };
                        doingObj.DoingDo(false);
                        Doings.Add(doingObj);
                        ReDoings.Clear();

                        EditShelf.CallPropertyChanged("ObjectDescription");
                    }

                    // Refreshing the target makes the picker show the colour the shelf now holds,
                    // whether or not the change was accepted.
                    bindingExpression.UpdateTarget();
                }
            }
        }
        catch (Exception ex)
        {
            MainWindow.SharedApp.ProcessError(ex);
        }
    }

    /// <summary>
    /// The clicked menu item's Tag names the action. The Tag of the Rectangle that opened the
    /// context menu names the shelf face. If any step of this chain fails to match, the click does
    /// nothing.
    /// </summary>
    private void MenuItem_Image_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is MenuItem menuItem)
            {
                if (menuItem.Tag is string menuTag)
                {
                    if (menuItem.Parent is ContextMenu contextMenu)
                    {
                        if (contextMenu.PlacementTarget is Rectangle rectangle)
                        {
                            if (rectangle.Tag is string rectangleTag)
                            {
                                BitmapSource? bitmapSource;
                                DoingObj doingObj;

                                switch (menuTag)
                                {
                                    case "Save":
                                        bitmapSource = CurrentImage(rectangleTag);
                                        if (bitmapSource != null)
                                        {
                                            EditShelf.Planogram.Doc.App.SaveImage(bitmapSource);
                                        }
                                        break;

                                    case "Edit":
                                        bitmapSource = CurrentImage(rectangleTag);
                                        if (bitmapSource != null)
                                        {
                                            // The editor is modal and owned by this window. Its
                                            // image is added as a new doing only when it closes
                                            // with DialogResult true.
                                            ImageEditor ie = new ImageEditor(bitmapSource, null, rectangleTag);
                                            ie.Owner = this;
                                            ie.ShowDialog();
                                            if (ie.DialogResult == true)
                                            {
                                                AddImage(rectangleTag, ie.EditImage);
                                            }
                                        }
                                        break;

                                    case "Open":
                                        // A null result from OpenImage adds nothing.
                                        bitmapSource = EditShelf.Planogram.Doc.App.OpenImage();
                                        if (bitmapSource != null)
                                        {
                                            AddImage(rectangleTag, bitmapSource);
                                        }
                                        break;

                                    case "Paste":
                                        // Clipboard.GetImage returns null when the clipboard holds
                                        // no image, so Paste then does nothing.
                                        bitmapSource = Clipboard.GetImage();
                                        if (bitmapSource != null)
                                        {
                                            AddImage(rectangleTag, bitmapSource);
                                        }
                                        break;

                                    case "Copy":
                                        bitmapSource = CurrentImage(rectangleTag);
                                        if (bitmapSource != null)
                                        {
                                            Clipboard.SetImage(bitmapSource);
                                        }
                                        break;

                                    case "Delete":
                                        // No check is made here that the face has an image.
                                        // ContextMenu_Image_Opened only shows Delete when it does.
                                        doingObj = new DoingObj(EditShelf.Planogram.Doc) { doingAction = "Delete Image", targetObject = EditShelf, doingReference = rectangleTag };
                                        doingObj.DoingDo(false);
                                        Doings.Add(doingObj);
                                        ReDoings.Clear();

                                        EditShelf.CallPropertyChanged("ObjectDescription");
                                        break;

                                    case "ImageResources":
                                        // A click on a submenu item built in
                                        // ContextMenu_Image_Opened bubbles to this
                                        // "ImageResources" item. The clicked child arrives as
                                        // OriginalSource, and its int Tag is a zero-based index
                                        // into ImageResources.
                                        if (e.OriginalSource is MenuItem originalMenu)
                                        {
                                            if (originalMenu.Tag is int imageResourceIndex)
                                            {
                                                // The index is checked against the current list
                                                // length before it is used.
                                                if (EditShelf.Planogram.Doc.ImageResources.Count > imageResourceIndex)
                                                {
                                                    AddImage(rectangleTag, EditShelf.Planogram.Doc.ImageResources[imageResourceIndex]);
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
    /// Get current image from the shelf component that is referred to
    /// </summary>
    /// <param name="imageKey"></param>
    /// <returns></returns>
    private BitmapSource? CurrentImage(string imageKey)
    {
        // A face's position in this array is its integer key in EditShelf.Images, so "Fitting Top"
        // maps to key 3. AddImage and ContextMenu_Image_Opened use the same array, and all three
        // must keep the same order.
        string[] rectKeys = new string[6] { "Shelf Riser", "Fitting Front", "Fitting Right", "Fitting Top", "Fitting Bottom", "Fitting Left" };
        if (rectKeys.Contains(imageKey))
        {
            int key = Array.IndexOf(rectKeys, imageKey);
            // A face with no stored image returns null, as does an unknown face name.
            if (EditShelf.Images.ContainsKey(key))
            {
                return EditShelf.Images[key];
            }
            else
            {
                return null;
            }
        }
        else
        {
            return null;
        }
    }

    /// <summary>
    /// Add a doing to this dialogue
    /// </summary>
    /// <param name="imageKey"></param>
    /// <param name="bms"></param>
    private void AddImage(string imageKey, BitmapSource bms)
    {
        // An unknown face name records nothing.
        string[] rectKeys = new string[6] { "Shelf Riser", "Fitting Front", "Fitting Right", "Fitting Top", "Fitting Bottom", "Fitting Left" };
        if (rectKeys.Contains(imageKey))
        {
            // The doing is keyed by the face name string, not the integer index, and the new image
            // is carried in referenceObject2.
            DoingObj doingObj = new DoingObj(EditShelf.Planogram.Doc) { doingAction = "Add Image", targetObject = EditShelf, referenceObject2 = bms, doingReference = imageKey };
            doingObj.DoingDo(false);
            Doings.Add(doingObj);
            ReDoings.Clear();

            EditShelf.CallPropertyChanged("ObjectDescription");
        }
    }

    /// <summary>
    /// Configure context menu
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void ContextMenu_Image_Opened(object sender, RoutedEventArgs e)
    {
        try
        {
            // Same face order as in CurrentImage, so the index computed below matches the Images
            // key.
            string[] rectKeys = new string[6] { "Shelf Riser", "Fitting Front", "Fitting Right", "Fitting Top", "Fitting Bottom", "Fitting Left" };
            if (sender is ContextMenu contextMenu)
            {
                if (contextMenu.PlacementTarget is Rectangle rectangle)
                {
                    if (rectangle.Tag is string rectKey)
                    {
                        if (rectKeys.Contains(rectKey))
                        {
                            int key = Array.IndexOf(rectKeys, rectKey);
                            // OfType skips separators and any other non-MenuItem entries in the
                            // menu.
                            foreach (MenuItem mItem in contextMenu.Items.OfType<MenuItem>())
                            {
                                if (mItem.Tag is string)
                                {
                                    switch (mItem.Tag as string)
                                    {
                                        case "Save":
                                        case "Copy":
                                        case "Edit":
                                        case "Delete":
                                            // Save, Copy, Edit and Delete need an existing image,
                                            // so they are hidden when this face has none.
                                            if (EditShelf.Images.ContainsKey(key))
                                            {
                                                mItem.Visibility = Visibility.Visible;
                                            }
                                            else
                                            {
                                                mItem.Visibility = Visibility.Collapsed;
                                            }
                                            break;

                                        case "Paste":
                                            // Paste is shown only when the clipboard currently
                                            // holds an image.
                                            if (Clipboard.ContainsImage())
                                            {
                                                mItem.Visibility = Visibility.Visible;
                                            }
                                            else
                                            {
                                                mItem.Visibility = Visibility.Collapsed;
                                            }
                                            break;

                                        case "ImageResources":
                                            if (EditShelf.Planogram.Doc.ImageResources.Count > 0)
                                            {
                                                mItem.Visibility = Visibility.Visible;
                                                // The submenu is rebuilt on every opening, so it
                                                // matches the current resource list.
                                                mItem.Items.Clear();
                                                // Numbers shown to the user start at 1, while each
                                                // Tag keeps the zero-based list index. The first
                                                // image is labelled "1" with Tag 0.
                                                int menuIndex = 1;
                                                foreach (BitmapSource img in EditShelf.Planogram.Doc.ImageResources)
                                                {
                                                    MenuItem m = new MenuItem() { Tag = menuIndex - 1 };
                                                    TextBlock t = new TextBlock() { Text = menuIndex.ToString(), Margin = new Thickness(2, 0, 0, 0), Width = 20, HorizontalAlignment = HorizontalAlignment.Left, TextAlignment = TextAlignment.Center };
                                                    // The image already on this face, matched by
                                                    // reference, is highlighted in the list.
                                                    if (EditShelf.Images.ContainsKey(key) && EditShelf.Images[key] == img)
                                                    {
                                                        t.FontWeight = FontWeights.Bold;
                                                        t.Foreground = Brushes.MintCream;
                                                        t.Background = Brushes.Green;
                                                    }
                                                    // Three-digit labels use size 8 and two-digit labels
                                                    // size 10, so they fit the 20-wide number box.
                                                    if (menuIndex >= 100)
                                                    {
                                                        t.FontSize = 8;
                                                    }
                                                    else if (menuIndex >= 10)
                                                    {
                                                        t.FontSize = 10;
                                                    }
                                                    m.Icon = t;
                                                    m.Header = new Image() { Source = img, MaxHeight = 16, MaxWidth = 200 };
                                                    menuIndex++;
                                                    mItem.Items.Add(m);
                                                }
                                            }
                                            else
                                            {
                                                mItem.Visibility = Visibility.Collapsed;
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
        catch (Exception ex)
        {
            MainWindow.SharedApp.ProcessError(ex);
        }
    }

    private void CollectionViewSource_Clashes_Filter(object sender, FilterEventArgs e)
    {
        // Each clash item is a pair of physical objects. A null item is rejected.
        Tuple<PhysicalObj, PhysicalObj>? tuple = (Tuple<PhysicalObj, PhysicalObj>?)e.Item;
        // A pair is kept when either side is this shelf, or a position whose Fitting is this
        // shelf. A clash between a position on this shelf and another shelf's fitting is therefore
        // shown.
        if (tuple != null)
        {
            // Can belong to fitting
            if (tuple.Item1.typeIndex == PhysicalObj.TypeIndexFitting && (FittingObj)tuple.Item1 == EditShelf)
            {
                e.Accepted = true;
            }
            else if (tuple.Item2.typeIndex == PhysicalObj.TypeIndexFitting && (FittingObj)tuple.Item2 == EditShelf)
            {
                e.Accepted = true;
            }
            else if (tuple.Item1.typeIndex == PhysicalObj.TypeIndexPosition && ((PositionObj)tuple.Item1).Fitting == EditShelf)
            {
                e.Accepted = true;
            }
            else if (tuple.Item2.typeIndex == PhysicalObj.TypeIndexPosition && ((PositionObj)tuple.Item2).Fitting == EditShelf)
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
    /// Walks the visual tree recursively and re-reads each TextBox's Text binding. A TextBox is not
    /// searched further, and other elements are searched through their children. Only TextBox Text
    /// bindings are refreshed by this walk.
    /// </summary>
    private void UpdateTree(UIElement uie)
    {
        if (uie != null)
        {
            TextBox? textBox = uie as TextBox;
            if (textBox != null)
            {
                BindingExpression? be = textBox.GetBindingExpression(TextBox.TextProperty);
                if (be != null)
                {
                    be.UpdateTarget();
                }
            }
            else
            {
                // Leaf elements have no children, which ends the recursion.
                int childCount = VisualTreeHelper.GetChildrenCount(uie);
                if (childCount > 0)
                {
                    for (int i = 0; i < childCount; i++)
                    {
                        DependencyObject? depObj = VisualTreeHelper.GetChild(uie, i);
                        if (depObj != null)
                        {
                            UIElement? chUi = depObj as UIElement;
                            if (chUi != null)
                            {
                                UpdateTree(chUi);
                            }
                        }
                    }
                }
            }
        }
    }

    private void CheckBox_ExcludeProductReport_Checking(object sender, System.Windows.RoutedEventArgs e)
    {
        CheckBox? cbox = sender as CheckBox;
        if (cbox != null)
        {
            // An indeterminate check box is treated as unchecked.
            bool newValue = cbox.IsChecked ?? false;
            // Nothing is recorded when the value is unchanged or the shelf has no planogram.
            if (newValue != EditShelf.ExcludeProductReport && EditShelf.Planogram != null)
            {
                // The new value is carried as "Y" or "N" in doingReference. This handler does not
                // raise ObjectDescription.
                DoingObj doingObj = new DoingObj(EditShelf.Planogram.Doc) { doingAction = "Change Exclude from Product Report", targetObject = EditShelf, doingReference = newValue ? "Y" : "N" };
                doingObj.DoingDo(false);
                Doings.Add(doingObj);
                ReDoings.Clear();
            }
        }
    }
}
