/*
 * Edits one point-of-sale object in place and records each change as a DoingObj on a local undo
 * list, so the edits can be cancelled as a group or kept. Each edit handler (the side-image
 * context menu, the dimension, angle, colour and text boxes, and the obstruct check box) builds a
 * DoingObj and appends it to Undos, clearing Redos. All of them except the text handler apply the
 * change with DoingDo(false); the text handler sets the text directly. UndoOne and RedoOne move
 * entries between the two lists, then refresh the bound text boxes by walking the visual tree.
 * Cancelling replays Undos backwards with DoingDo(true), while the green tick hands each entry to
 * the document's undo stack so the edits stay.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;


namespace Spanner2
{
    /// <summary>
    /// Interaction logic for PointOfSaleEditor.xaml
    /// </summary>
    public partial class PointOfSaleEditor : Window
    {
        /// <summary>
        /// The object being edited; every recorded change is applied straight to it, so it already
        /// holds the edits before the window closes.
        /// </summary>
        public PointOfSaleObj EditPOS { get; set; }
        /// <summary>
        /// Entries applied in this window, oldest first; ExitThis reverses them and GreenTick
        /// passes them to the document.
        /// </summary>
        public ObservableCollection<DoingObj> Undos { get; set ; }
        /// <summary>
        /// Entries undone with UndoOne, newest last; any new edit clears this list, so redo only
        /// works right after undo.
        /// </summary>
        public ObservableCollection<DoingObj> Redos { get; set; }

        /// <summary>
        /// The given object is edited directly rather than copied, so cancelling must reverse the
        /// recorded entries to restore it.
        /// </summary>
        public PointOfSaleEditor(PointOfSaleObj pointOfSale)
        {
            InitializeComponent();
            EditPOS = pointOfSale;
            Undos = new ObservableCollection<DoingObj>();
            Redos = new ObservableCollection<DoingObj>();
            // Binding to the window itself lets the XAML reach EditPOS, Undos and Redos by name.
            DataContext = this;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            this.DragMove(); // Makes the borderless window movable
        }

        /// <summary>
        /// Runs each time a side image's context menu opens and sets which items show, based on the
        /// clicked rectangle's Tag and the current clipboard and document state.
        /// </summary>
        private void ContextMenu_Image_Opened(object sender, RoutedEventArgs e)
        {
            try
            {
                // Which Image?
                string[] imageKeys = { "unused", "Point_of_Sale Front", "Point_of_Sale Right",
                    "Point_of_Sale Top", "Point_of_Sale Bottom", "Point_of_Sale Left", "Point_of_Sale Back" };
                if (sender is ContextMenu cm)
                {
                    if (cm.PlacementTarget is Rectangle rectangle)
                    {
                        // A Tag missing from the list leaves every item as it was last set,
                        // because nothing below runs.
                        if (rectangle.Tag is string imageKey && imageKeys.Contains(imageKey))
                        {
                            int imageKeyIndex = Array.IndexOf(imageKeys, imageKey);
                            // Items whose Tag falls outside the switch cases, such as "Open", are
                            // never hidden here.
                            foreach (var menuItem in cm.Items.OfType<MenuItem>())
                            {
                                if (menuItem.Tag is string)
                                {
                                    switch (menuItem.Tag as string)
                                    {
                                        case "Save":
                                        case "Copy":
                                        case "Edit":
                                        case "Delete":
                                            // Save, Copy, Edit and Delete all need an existing
                                            // image, so they show only when that side has an
                                            // entry.
                                            if (EditPOS.Images.ContainsKey(imageKeyIndex))
                                            {
                                                menuItem.Visibility = Visibility.Visible;
                                            }
                                            else
                                            {
                                                menuItem.Visibility = Visibility.Collapsed;
                                            }
                                            break;
                                        case "Paste":
                                            // Paste is offered only when the clipboard holds an
                                            // image at the moment the menu opens.
                                            if (Clipboard.ContainsImage())
                                            {
                                                menuItem.Visibility = Visibility.Visible;
                                            }
                                            else
                                            {
                                                menuItem.Visibility = Visibility.Collapsed;
                                            }
                                            break;
                                        case "ImageResources":
                                            if (EditPOS.Planogram.Doc.ImageResources.Count > 0)
                                            {
                                                menuItem.Visibility = Visibility.Visible;
                                                // The submenu is rebuilt on every opening, so
                                                // clearing it first stops the entries from piling
                                                // up.
                                                menuItem.Items.Clear();
                                                int resId = 1;
                                                foreach (var imageResource in EditPOS.Planogram.Doc.ImageResources)
                                                {
                                                    MenuItem mi = new MenuItem();
                                                    // The Tag holds a zero-based index into
                                                    // ImageResources, while the label shows the
                                                    // one-based number; the third resource has Tag 2 and
                                                    // shows "3".
                                                    mi.Tag = resId-1;
                                                    var tb = new TextBlock { Text = resId.ToString(), Margin = new Thickness(2, 0, 0, 0), Width=20, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, TextAlignment = TextAlignment.Center };
                                                    // The resource already used by this side is marked
                                                    // in bold on a green background; the == test
                                                    // compares the two objects, not their pixels.
                                                    if (EditPOS.Images.ContainsKey(imageKeyIndex) && EditPOS.Images[imageKeyIndex] == imageResource)
                                                    {
                                                        tb.FontWeight = FontWeights.Bold;
                                                        tb.Foreground = Brushes.MintCream;
                                                        tb.Background = Brushes.Green;
                                                    }
                                                    // The label box is 20 wide, so the font shrinks as
                                                    // the number gets longer: 10 for two digits and 8
                                                    // for three or more.
                                                    if (resId >= 100)
                                                    {
                                                        tb.FontSize = 8;
                                                    }
                                                    else if (resId >= 10)
                                                    {
                                                        tb.FontSize = 10;
                                                    }
                                                    mi.Icon = tb;
                                                    // The header shows a small preview of the resource,
                                                    // capped at 16 high and 200 wide.
                                                    mi.Header = new Image { Source = imageResource, MaxHeight = 16, MaxWidth =200 };
                                                    resId++;
                                                    menuItem.Items.Add(mi);
                                                }
                                            }
                                            else
                                            {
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
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Acts on a clicked image menu item, finding the side through the parent context menu's
        /// PlacementTarget rectangle and its Tag string.
        /// </summary>
        private void MenuItem_Image_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is MenuItem mi)
                {
                    if (mi.Tag is string tag)
                    {
                        // Only items placed directly in a ContextMenu pass this test; the numbered
                        // resource entries sit under the "ImageResources" item, so they arrive
                        // through the routed click described below.
                        if (mi.Parent is ContextMenu cm)
                        {
                            if (cm.PlacementTarget is Rectangle rectangle)
                            {
                                if (rectangle.Tag is string imageKey)
                                {
                                    BitmapSource? bms;
                                    switch (tag)
                                    {
                                        case "Save":
                                            // Save, Edit and Copy do nothing when the side has no
                                            // image, because CurrentImage returns null then.
                                            bms = CurrentImage(imageKey);
                                            if (bms != null)
                                            {
                                                EditPOS.Planogram.Doc.App.SaveImage(bms);
                                            }
                                            break;
                                        case "Edit":
                                            bms = CurrentImage(imageKey);
                                            if (bms != null)
                                            {
                                                // The editor is modal and owned by this window, and
                                                // its result is stored only when it closes with
                                                // DialogResult true.
                                                ImageEditor imageEditor = new ImageEditor(bms, null, imageKey);
                                                imageEditor.Owner = this;
                                                imageEditor.ShowDialog();
                                                if (imageEditor.DialogResult == true)
                                                {
                                                    // Storing the edited image goes through AddImage, so
                                                    // it becomes an undoable entry like any other image
                                                    // change.
                                                    AddImage(imageKey, imageEditor.EditImage);
                                                }
                                            }
                                            break;
                                        case "Open":
                                            // An empty result, such as a cancelled open, records
                                            // nothing.
                                            bms = EditPOS.Planogram.Doc.App.OpenImage();
                                            if (bms != null)
                                            {
                                                AddImage(imageKey, bms);
                                            }
                                            break;
                                        case "Paste":
                                            bms = Clipboard.GetImage();
                                            if (bms != null)
                                            {
                                                AddImage(imageKey, bms);
                                            }
                                            break;
                                        case "Copy":
                                            bms = CurrentImage(imageKey);
                                            if (bms != null)
                                            {
                                                Clipboard.SetImage(bms);
                                            }
                                            break;
                                        case "Delete":
                                            // Delete doesn't check that the side has an image; the
                                            // menu hides this item when it has none.
                                            DoingObj deleteImageDo = new DoingObj(EditPOS.Planogram.Doc)
                                            {
                                                doingAction = "Delete Image",
                                                targetObject = EditPOS,
                                                doingReference = imageKey
                                            };
                                            deleteImageDo.DoingDo(false);
                                            Undos.Add(deleteImageDo);
                                            Redos.Clear();
                                            // The description is refreshed because it may show
                                            // which images are set.
                                            EditPOS.CallPropertyChanged("ObjectDescription");
                                            break;
                                        case "ImageResources":
                                            // The click bubbles up from the chosen numbered entry,
                                            // so sender is the parent "ImageResources" item while
                                            // OriginalSource is the entry whose Tag holds the
                                            // index.
                                            if (e.OriginalSource is MenuItem imageMenuItem)          
                                            {
                                                if (imageMenuItem.Tag is int index)
                                                {
                                                    // The bounds check stops an index that is no longer
                                                    // in ImageResources from being used.
                                                    if (EditPOS.Planogram.Doc.ImageResources.Count > index)
                                                    {
                                                        AddImage(imageKey, EditPOS.Planogram.Doc.ImageResources[index]);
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
        /// Maps a side key to its image through the same key table; it returns null for an unknown
        /// key and for a side with no image.
        /// </summary>
        private BitmapSource? CurrentImage(string imageKey)
        {
            string[] imageKeys = { "unused", "Point_of_Sale Front", "Point_of_Sale Right", 
                "Point_of_Sale Top", "Point_of_Sale Bottom", "Point_of_Sale Left", "Point_of_Sale Back" };
            if (imageKeys.Contains(imageKey))
            {
                int imageIndex = Array.IndexOf(imageKeys, imageKey);
                if (EditPOS.Images.ContainsKey(imageIndex))
                {
                    return EditPOS.Images[imageIndex];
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
        /// Records and applies an "Add Image" entry holding the new bitmap as referenceObject2. An
        /// unknown key returns without recording anything, so nothing reaches Undos.
        /// </summary>
        private void AddImage(string imageKey, BitmapSource bms)
        {
            string[] imageKeys = { "unused", "Point_of_Sale Front", "Point_of_Sale Right", 
                "Point_of_Sale Top", "Point_of_Sale Bottom", "Point_of_Sale Left", "Point_of_Sale Back" };
            if (imageKeys.Contains(imageKey))
            {
                // The index found here is used only for the key check, because the entry carries
                // the key string itself as doingReference.
                int imageIndex = Array.IndexOf(imageKeys, imageKey);
                DoingObj addImageDo = new DoingObj(EditPOS.Planogram.Doc)
                {
                    doingAction = "Add Image",
                    targetObject = EditPOS,
                    referenceObject2 = bms,
                    doingReference = imageKey
                };
                // DoingDo(false) applies the change at once; undo later calls DoingDo(true) on the
                // same entry.
                addImageDo.DoingDo(false);
                Undos.Add(addImageDo);
                // A new edit makes the undone entries invalid, so the redo list is dropped.
                Redos.Clear();
                EditPOS.CallPropertyChanged("ObjectDescription");
            }
            else
            {
                return;
            }
        }

        /// <summary>
        /// Reverses every applied entry, newest first, so each one sees the state it produced. For
        /// example, width 100→200→300 is undone as 300→200, then 200→100. Entries in Redos are
        /// already undone, so they are not touched.
        /// </summary>
        private void ExitThis()
        {
            // Cancel edits
            foreach (DoingObj dd in Undos.Reverse())
            {
                // The entries stay in Undos after this, but the window closes right away, so they
                // are never used again.
                dd.DoingDo(true);
            }
            Close();
        }

        private void RedCross_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // This is it - nothing done
                ExitThis();

            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }

        }

        /// <summary>
        /// Keeps the edits: the object already holds them, and each entry is passed in its original
        /// order to the document's undo stack so it can be undone there later.
        /// </summary>
        private void GreenTick_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Save to planogram Undos and close
                foreach (DoingObj dd in Undos)
                {

                    EditPOS.Planogram.Doc.AddUndo(dd);
                }
                // Redos is dropped at this point, so anything undone in this window stays undone.
                Close();
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Escape cancels just like the red cross. Ctrl+E undoes and Ctrl+D redoes, checking either
        /// Ctrl key at the moment E or D is pressed.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.Escape)
                {
                    ExitThis();
                }
                else if (e.Key == Key.E)
                {
                    if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                    {
                        UndoOne();
                    }
                }
                else if (e.Key == Key.D)
                {
                    if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                    {
                        RedoOne();
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Reverses the newest applied entry and moves it to Redos; with an empty list it does
        /// nothing.
        /// </summary>
        private void UndoOne()
        {
            if (Undos.Count > 0)
            {
                var undoLast = Undos.Last();
                undoLast.DoingDo(true);
                Undos.Remove(undoLast);
                Redos.Add(undoLast);
                // Undoing changes the object behind the bindings without touching the text boxes,
                // so the whole window is walked to pull the values back in.
                this.UpdateTree(this);
            }
        }

        /// <summary>
        /// Re-applies the newest undone entry and moves it back to Undos; RedoOne is the mirror of
        /// UndoOne.
        /// </summary>
        private void RedoOne()
        {
            if (Redos.Count > 0)
            {
                var redoLast = Redos.Last();
                redoLast.DoingDo(false);
                Redos.Remove(redoLast);
                Undos.Add(redoLast);
                this.UpdateTree(this);
            }
        }

        /// <summary>
        /// Any Tag string other than "Undo" is treated as redo; a button without a string Tag does
        /// nothing.
        /// </summary>
        private void Button_UnReDo_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button b)
                {
                    if (b.Tag is string t)
                    {
                        if (t == "Undo")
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
        /// Turns a typed measurement into a recorded change for whichever property the box is bound
        /// to. Sizes must be above zero, the border thickness must not be negative, and positions
        /// take any value.
        /// </summary>
        private void TextBox_Dimensions_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is TextBox tb)
                {
                    var binding = tb.GetBindingExpression(TextBox.TextProperty);
                    if (binding != null)
                    {
                        bool doNewValue = true;
                        long oldValue = 0;
                        // The text is converted to the program's internal long measurement, and
                        // that value is what gets compared and stored.
                        long newValue = EditPOS.Planogram.Doc.App.PhysicalMeasurementToSpannerMeasurement(tb.Text);
                        string propertyName = binding.ResolvedSourcePropertyName;
                        string actionName = "Change Dimension";
                        // For a property name not listed here, oldValue stays 0 and doNewValue
                        // stays true.
                        switch (binding.ResolvedSourcePropertyName)
                        {
                            case "Height":
                                oldValue = EditPOS.Height;
                                doNewValue = newValue > 0;
                                break;
                            case "Width":
                                oldValue = EditPOS.Width;
                                doNewValue = newValue > 0;
                                break;
                            case "Depth":
                                oldValue = EditPOS.Depth;
                                doNewValue = newValue > 0;
                                break;
                            case "X":
                                oldValue = EditPOS.X;
                                actionName = "Change Position";
                                break;
                            case "Y":
                                oldValue = EditPOS.Y;
                                actionName = "Change Position";
                                break;
                            case "Z":
                                oldValue = EditPOS.Z;
                                actionName = "Change Position";
                                break;
                            case "BorderThickness":
                                oldValue = EditPOS.BorderThickness;
                                doNewValue = newValue >= 0;
                                // The border entry carries its name passed through
                                // SpannerFunctions.SpaceByCapitals, so its doingReference is not
                                // the raw property name.
                                propertyName = SpannerFunctions.SpaceByCapitals(propertyName);
                                break;
                        }
                        // A rejected or unchanged value records nothing; for example, typing 0
                        // into Height leaves the height as it was.
                        if (doNewValue && oldValue != newValue)
                        {
                            DoingObj updateValueDo = new DoingObj(EditPOS.Planogram.Doc)
                            {
                                doingAction = actionName,
                                long1 = oldValue,
                                long2 = newValue,
                                targetObject = EditPOS,
                                doingReference = propertyName
                            };
                            updateValueDo.DoingDo(false); // Set up new value
                            Undos.Add(updateValueDo);
                            Redos.Clear();
                        }
                        // This always runs, so the box is reset to the stored value, which
                        // replaces rejected input with the current property value.
                        binding.UpdateTarget();
                        EditPOS.CallPropertyChanged("ObjectDescription");
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Walks the visual tree depth-first and pushes each bound TextBox's source value back into
        /// its text. The walk stops at a TextBox, so the children of text boxes are not searched.
        /// </summary>
        private void UpdateTree(UIElement uie)
        {
            if (uie == null)
            {
                return;
            }
            if (uie is TextBox tb)
            {
                BindingExpression? binding = tb.GetBindingExpression(TextBox.TextProperty);
                if (binding != null)
                {
                    binding.UpdateTarget();
                }
                else
                {
                    // A TextBox without a Text binding is simply skipped; this return only ends
                    // this branch of the walk.
                    return;
                }
            }
            else
            {
                int childrenCount = VisualTreeHelper.GetChildrenCount(uie);
                if (childrenCount > 0)
                {
                    // Only children that are UIElements are followed, so other visual children are
                    // not walked further.
                    for (int i = 0; i < childrenCount; i++)
                    {
                        DependencyObject? dob = VisualTreeHelper.GetChild(uie, i) as DependencyObject;
                        if (dob != null)
                        {
                            if (dob is UIElement kid)
                            {
                                this.UpdateTree(kid);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Records a colour change for whichever of Colour or BorderColour the picker is bound to.
        /// </summary>
        private void ColourPicker_ColourChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is ColourPicker cp)
                {
                    BindingExpression? binding = cp.GetBindingExpression(ColourPicker.ColourProperty);
                    if (binding != null)
                    {
                        // Any other bound property leaves this null, and the empty check below
                        // then records nothing.
                        string? oldColour = null;
                        switch (binding.ResolvedSourcePropertyName)
                        {
                            case "Colour":
                                oldColour = EditPOS.Colour;
                                break;
                            case "BorderColour":
                                oldColour = EditPOS.BorderColour;
                                break;
                        }
                        // An empty starting colour also skips recording, and so does picking the
                        // same colour again.
                        if (!String.IsNullOrEmpty(oldColour))
                        {
                            if (oldColour != cp.Colour)
                            {
                                DoingObj changeColourDo = new DoingObj(EditPOS.Planogram.Doc)
                                {
                                    doingAction = "Change Colour",
                                    referenceObject1 = oldColour,
                                    referenceObject2 = cp.Colour,
                                    targetObject = EditPOS,
                                    doingReference = SpannerFunctions.SpaceByCapitals(binding.ResolvedSourcePropertyName)
                                };
                                changeColourDo.DoingDo(false);
                                Undos.Add(changeColourDo);
                                Redos.Clear();
                            }
                        }
                        // Refreshing from the source resets the picker to the stored colour
                        // whenever no change was recorded.
                        binding.UpdateTarget();
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Reads an angle in degrees, with or without the ° sign, and stores it in hundredths of a
        /// degree. For example, "45°" gives 4500, and "-90" gives -9000.
        /// </summary>
        private void TextBox_Angle_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is TextBox tb)
                {
                    if (tb.Tag is string tag)
                    {
                        if (double.TryParse(tb.Text.Replace("°", string.Empty), out double sliderValue))
                        {
                            // Math.Round rounds to the nearest hundredth, and exact halves go to
                            // the even value.
                            int newAngle = (int)Math.Round(sliderValue * 100);
                            int angleOne = 0;
                            int angleTwo = 0;
                            // The entry carries both angles: the one being changed and the other
                            // one, passed as referenceObject3. An unknown tag leaves both at 0.
                            switch (tag)
                            {
                                case "Angle Down":
                                    angleOne = EditPOS.AngleDown;
                                    angleTwo = EditPOS.AngleRight;
                                    break;
                                case "Angle Right":
                                    angleOne = EditPOS.AngleRight;
                                    angleTwo = EditPOS.AngleDown;
                                    break;
                            }

                            // Only -90 to 90 degrees are accepted, so 90.01 (9001) is rejected.
                            // Unlike the dimension handler, an unchanged angle still adds an
                            // entry.
                            bool movable = newAngle >= -9000 && newAngle <= 9000;
                            if (movable)
                            {
                                DoingObj ChangeAngleDo = new DoingObj(EditPOS.Planogram.Doc)
                                {
                                    doingAction = "Change Angle",
                                    referenceObject1 = angleOne,
                                    referenceObject2 = newAngle,
                                    referenceObject3 = angleTwo,
                                    targetObject = EditPOS,
                                    doingReference = tag
                                };
                                ChangeAngleDo.DoingDo(false);
                                Undos.Add(ChangeAngleDo);
                                Redos.Clear();
                                EditPOS.CallPropertyChanged("ObjectDescription");
                            }
                        }
                        // This also runs when parsing fails, so bad input is replaced by the
                        // stored angle.
                        BindingExpression? binding = tb.GetBindingExpression(TextBox.TextProperty);
                        if (binding != null)
                        {
                            binding.UpdateTarget();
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
        /// Records a "Change Obstructs" entry for the check being turned on, storing the current X
        /// of every position in the affected fittings.
        /// </summary>
        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                // Each shelf fitting is paired with its merchandisable space object, and each
                // space gets a fresh EncapsulateObj before any clash test is made.
                List<(FittingObj shelf, PhysicalObj obj)> bayMerchandisingSpaces = EditPOS.Planogram.Fittings
                    .Where(ft => ft.FittingType == "Shelf")
                    .Select(ft => (shelf: ft, obj: (PhysicalObj)ft.MerchandisableShelfSpaceObject()))
                    .ToList();
                    bayMerchandisingSpaces.ForEach(fn => fn.obj.encapsulate = new EncapsulateObj(fn.obj));

                // Setobstructs(true) is called before the clash tests run, so the clash tests see
                // the object in its obstructing state.
                EditPOS.Setobstructs(true);
                var bayClashes = EditPOS.Planogram.EncapsulatesClash(EditPOS);
                // The clashing fittings are those from EncapsulatesClash, plus the shelves whose
                // merchandisable space clashes with this object.
                bayClashes.AddRange(bayMerchandisingSpaces.Where(fn => EditPOS.Planogram.PhysicalObjectsClash(fn.obj, EditPOS)).Select(fn => fn.shelf));
               
                // The X of each position is taken before DoingDo runs, so the entry keeps the
                // positions as they were before the change.
                List<Tuple<PositionObj, long>> undoOps = bayClashes.OfType<FittingObj>().SelectMany(ft => ft.Positions).Select(psn => new Tuple<PositionObj, long>(psn, psn.X)).ToList();
                DoingObj ChangeObstructs = new DoingObj(EditPOS.Planogram.Doc)
                {
                    doingAction = "Change Obstructs",
                    targetObject = EditPOS,
                    doingReference = "Obstruct",
                    referenceObject1 = undoOps
                };
                ChangeObstructs.DoingDo(false);
                Undos.Add(ChangeObstructs);
                Redos.Clear();
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Mirrors CheckBox_Checked with doingReference "Not-Obstruct". Setobstructs is not called
        /// here, so the clash tests run on the object as it stands.
        /// </summary>
        private void CheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            try
            {
                List<(FittingObj shelf, PhysicalObj obj)> bayMerchandisingSpaces = EditPOS.Planogram.Fittings
                       .Where(ft => ft.FittingType == "Shelf")
                       .Select(ft => (shelf: ft, obj: (PhysicalObj)ft.MerchandisableShelfSpaceObject()))
                       .ToList();
                bayMerchandisingSpaces.ForEach(fn => fn.obj.encapsulate = new EncapsulateObj(fn.obj));

                var bayClashes = EditPOS.Planogram.EncapsulatesClash(EditPOS);
                bayClashes.AddRange(bayMerchandisingSpaces.Where(fn => EditPOS.Planogram.PhysicalObjectsClash(fn.obj, EditPOS)).Select(fn => fn.shelf));

                // As in the checked case, each position's X is taken before DoingDo(false) runs.
                List<Tuple<PositionObj, long>> undoOps = bayClashes.OfType<FittingObj>().SelectMany(ft => ft.Positions).Select(psn => new Tuple<PositionObj, long>(psn, psn.X)).ToList();
                DoingObj ChangeObstructs = new DoingObj(EditPOS.Planogram.Doc)
                {
                    doingAction = "Change Obstructs",
                    targetObject = EditPOS,
                    doingReference = "Not-Obstruct",
                    referenceObject1 = undoOps
                };
                ChangeObstructs.DoingDo(false);
                Undos.Add(ChangeObstructs);
                Redos.Clear();
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        private void TextBox_Text_LostFocus(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Records each key release that changes the text as its own entry; typing "ab" therefore
        /// adds two entries.
        /// </summary>
        private void TextBox_Text_KeyUp(object sender, KeyEventArgs e)
        {
            try
            {
                if (sender is TextBox tb)
                {
                    // Text is compared on every key release, after the key has changed it, so keys
                    // that leave the text unchanged, such as arrows, add no undo entry.
                    if (tb.Text != EditPOS.Txt) // Needed because of no auto lostfocus
                    {
                        // The entry keeps the old and new text, but it is not applied through
                        // DoingDo(false): the text is set directly on the next line, and the entry
                        // is only used for undo and redo.
                        DoingObj doChangeText = new DoingObj(EditPOS.Planogram.Doc) { doingAction = "Change Point_of_Sale Text", targetObject = EditPOS, referenceObject1 = EditPOS.Txt, referenceObject2 = tb.Text };

                        EditPOS.Txt = tb.Text;
                        Undos.Add(doChangeText);
                        Redos.Clear();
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
