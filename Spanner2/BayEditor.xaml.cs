/*
 * Edits one bay in its own window and applies every change to the bay at once, while keeping a
 * private undo list so the whole session can be kept or thrown away. Each edit (a typed dimension,
 * a colour pick, an image action or a bay move) is wrapped in a DoingObj, run forwards with
 * DoingDo(false), appended to Undos, and clears Redos. Undo and redo move the last entry between
 * the two lists and make every bound text box reread the bay. Confirming hands the Undos entries,
 * in order, to the document's own undo list. Cancelling runs them backwards, newest first, before
 * the window closes.
 */
using MathNet.Numerics.LinearAlgebra.Factorization;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace Spanner2
{
    /// <summary>
    /// Interaction logic for BayEditor.xaml
    /// </summary>
    public partial class BayEditor : Window
    {
        /// <summary>
        /// The bay being edited. Edits change it in place, so it already holds the new values while
        /// the window is open.
        /// </summary>
        public BayObj EditBay { get; set; }

        /// <summary>
        /// Doings applied in this session, oldest first. The last entry is the next one undone. On
        /// cancel the whole list is reverted; on confirm it is handed to the document.
        /// </summary>
        public ObservableCollection<DoingObj> Undos { get; set; }
        /// <summary>
        /// Doings that have been undone, with the newest undo last. Any new edit clears this list,
        /// so redo only works after an unbroken run of undos.
        /// </summary>
        public ObservableCollection<DoingObj> Redos { get; set; }

        public BayEditor(BayObj bay)
        {
            InitializeComponent();
            EditBay = bay;
            Undos = new ObservableCollection<DoingObj>();
            Redos = new ObservableCollection<DoingObj>();
            // Binding to the window itself lets the XAML reach EditBay, Undos and Redos by name.
            this.DataContext = this;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // Lets a left press that reaches the window drag the whole window.
            this.DragMove();
        }

        private void ExitThis()
        {
            // Reverse order matters because each doing was recorded against the state the earlier
            // ones left. Undoing newest first therefore lands back on the bay as it was when the
            // window opened.
            foreach (DoingObj d in Undos.Reverse())
                d.DoingDo(true);

            this.Close();
        }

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

        private void GreenTick_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // These doings are already applied, so no DoingDo call is made here. They are only
                // handed over, in their original order, for the document's undo history to own.
                foreach (DoingObj d in Undos)
                    EditBay.Planogram.Doc.AddUndo(d);

                this.Close();
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        private void Button_UnReDo_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Button btn = sender as Button;

                if (btn != null)
                {
                    string tag = btn.Tag as string;

                    if (tag != null)
                    {
                        // Any non-null tag other than "Undo" counts as redo. A button with no
                        // string tag does nothing.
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

        private void UndoOne()
        {
            if (Undos.Count > 0)
            {
                // Taking the last entry makes Undos behave as a stack. With edits A then B, the
                // first undo reverts B and leaves B in Redos.
                DoingObj du = Undos.Last();

                du.DoingDo(true);
                Undos.Remove(du);
                Redos.Add(du);
                // Undoing changes the bay without going through the form. Every text box in the
                // window is therefore made to reread its bound value.
                UpdateTree(this);
            }
        }

        private void RedoOne()
        {
            if (Redos.Count > 0)
            {
                DoingObj du = Redos.Last();

                // Redo reapplies the doing forwards and puts it back at the end of Undos, so a
                // following undo reverts it again.
                du.DoingDo(false);
                Redos.Remove(du);
                Undos.Add(du);
                UpdateTree(this);
            }
        }

        private void TextBox_Dimensions_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                TextBox tb = sender as TextBox;

                if (tb != null)
                {
                    BindingExpression be = tb.GetBindingExpression(TextBox.TextProperty);

                    if (be != null)
                    {
                        bool doDoing = true;
                        long oldSize = 0;
                        // The typed text is turned into the whole-number measurement the bay
                        // stores. The binding's resolved property name then says which dimension
                        // this box edits.
                        long newSize = EditBay.Planogram.Doc.App.PhysicalMeasurementToSpannerMeasurement(tb.Text);
                        string doingRef = be.ResolvedSourcePropertyName;

                        // Each case reads the current value and sets a range rule. Height, Width,
                        // Depth, Thickness and NotchSeparation must be above zero;
                        // BorderThickness, BaseHeight and NotchOffset may be zero. Multi-word
                        // names are passed through SpaceByCapitals before becoming the doing's
                        // reference; single-word names are used as they are.
                        switch (be.ResolvedSourcePropertyName)
                        {
                            case "Height": oldSize = EditBay.Height; doDoing = newSize > 0; break;
                            case "Width": oldSize = EditBay.Width; doDoing = newSize > 0; break;
                            case "Depth": oldSize = EditBay.Depth; doDoing = newSize > 0; break;
                            case "Thickness": oldSize = EditBay.Thickness; doDoing = newSize > 0; break;
                            case "BorderThickness": oldSize = EditBay.BorderThickness; doDoing = newSize >= 0; break;
                            case "BaseHeight": oldSize = EditBay.BaseHeight; doDoing = newSize >= 0; doingRef = SpannerFunctions.SpaceByCapitals(doingRef); break;
                            case "NotchOffset": oldSize = EditBay.NotchOffset; doDoing = newSize >= 0; doingRef = SpannerFunctions.SpaceByCapitals(doingRef); break;
                            case "NotchSeparation": oldSize = EditBay.NotchSeparation; doDoing = newSize > 0; doingRef = SpannerFunctions.SpaceByCapitals(doingRef); break;
                        }

                        // Only a valid, different value makes a doing. If Width is 1000 and 1200
                        // is typed, a Change Dimension doing with long1 1000 and long2 1200 is
                        // applied and recorded. Typing 1000 again, or 0, records nothing.
                        if (doDoing && oldSize != newSize)
                        {
                            DoingObj du = new DoingObj(EditBay.Planogram.Doc) { doingAction = "Change Dimension", long1 = oldSize , long2 = newSize, targetObject = EditBay, doingReference = doingRef };

                            du.DoingDo(false);
                            Undos.Add(du);
                            // A fresh edit discards the redo history, because the undone doings
                            // were recorded against a state that no longer follows.
                            Redos.Clear();
                        }

                        // Runs whether or not a doing was made, so the box ends up showing the
                        // value the bay actually holds rather than the text as typed.
                        be.UpdateTarget();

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
        /// Asks the bay to announce ObjectDescription, X and IsLastBay as changed, so anything
        /// bound to them refreshes after an edit that may affect them.
        /// </summary>
        private void UpdateScreen()
        {
            EditBay.CallPropertyChanged("ObjectDescription");
            EditBay.CallPropertyChanged("X");
            EditBay.CallPropertyChanged("IsLastBay");
        }

        private void ContextMenu_Image_Opened(object sender, RoutedEventArgs e)
        {
            try
            {
                // The position in this array is the slot number used as the key in EditBay.Images,
                // so "Base Top" is slot 3. CurrentImage and AddImage hold the same list, and all
                // three must keep the same order.
                string[] imageKeys = { "Bay Back", "Base Front", "Base Right", "Base Top", "Base Bottom", "Base Left" };

                ContextMenu cm = sender as ContextMenu;

                if (cm != null)
                {
                    Rectangle rect = cm.PlacementTarget as Rectangle;

                    if (rect != null)
                    {
                        string imageKey = rect.Tag as string;

                        // If the rectangle's tag is not one of the known slots, the menu is left
                        // as it was.
                        if (imageKey != null && imageKeys.Contains(imageKey))
                        {
                            int imageIx = Array.IndexOf(imageKeys, imageKey);

                            // Only items with string tags are adjusted. Tags with no case here,
                            // such as Open, fall to the default case and keep their visibility.
                            foreach (MenuItem item in cm.Items.OfType<MenuItem>())
                            {
                                if (item.Tag is string)
                                {
                                    string action = item.Tag as string;

                                    if (action != null)
                                    {
                                        switch (action)
                                        {
                                            case "Save":
                                            case "Copy":
                                            case "Edit":
                                            case "Delete":
                                                // Actions that work on an existing picture are shown
                                                // only when the slot holds one.
                                                if(EditBay.Images.ContainsKey(imageIx))
                                                    item.Visibility = Visibility.Visible;
                                                else
                                                    item.Visibility= Visibility.Collapsed;
                                                break;
                                            case "Paste":
                                                if (Clipboard.ContainsImage())
                                                    item.Visibility = Visibility.Visible;
                                                else
                                                    item.Visibility = Visibility.Collapsed;
                                                break;
                                            case "ImageResources":
                                                // The submenu is rebuilt on each opening so it
                                                // matches the document's current resource list. With
                                                // no resources, the whole entry is hidden.
                                                if(EditBay.Planogram.Doc.ImageResources.Count > 0)
                                                {
                                                    item.Visibility = Visibility.Visible;
                                                    item.Items.Clear();

                                                    int index = 1;

                                                    foreach (BitmapSource bms in EditBay.Planogram.Doc.ImageResources)
                                                    {
                                                        MenuItem sectionMeunItem = new MenuItem();
                                                        // The tag holds the zero-based position that the
                                                        // click handler reads, while the icon shows a
                                                        // one-based number. The first resource has tag 0 and
                                                        // label 1.
                                                        sectionMeunItem.Tag = index - 1;
                                                        TextBlock tb = new TextBlock() { Text = index.ToString() };
                                                        tb.Margin = new Thickness(2, 0, 0, 0);
                                                        tb.Width = 20;
                                                        tb.HorizontalAlignment = HorizontalAlignment.Center;
                                                        tb.TextAlignment = TextAlignment.Center;
                                                        TextBlock textBlock = tb;

                                                        // Highlights the resource already in this slot. The
                                                        // match uses reference equality, so a separate
                                                        // bitmap with the same pixels is not marked.
                                                        if(EditBay.Images.ContainsKey(imageIx) && EditBay.Images[imageIx] == bms)
                                                        {
                                                            textBlock.FontWeight = FontWeights.Bold;
                                                            textBlock.Foreground = Brushes.MintCream;
                                                            textBlock.Background = Brushes.Green;
                                                        }

                                                        // Longer numbers get smaller text to fit the label,
                                                        // which is 20 wide. Numbers 10 to 99 use size 10,
                                                        // and 100 and up use size 8.
                                                        if (index >= 100)
                                                        {
                                                            textBlock.FontSize = 8;
                                                        }
                                                        else if (index >= 10)
                                                        {
                                                            textBlock.FontSize = 10;
                                                        }

                                                        sectionMeunItem.Icon = textBlock;
                                                        
                                                        // The header previews the resource itself, capped at
                                                        // 16 high and 200 wide.
                                                        System.Windows.Controls.Image tbi = new System.Windows.Controls.Image() { Source = bms };
                                                        tbi.MaxHeight = 16;
                                                        tbi.MaxWidth = 200;
                                                        sectionMeunItem.Header = tbi;

                                                        index++;
                                                        item.Items.Add(sectionMeunItem);
                                                    }
                                                }
                                                else
                                                {
                                                    item.Visibility = Visibility.Collapsed;
                                                }

                                                break;
                                            default:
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

        private void MenuItem_Image_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                MenuItem mi = sender as MenuItem;

                if (mi != null)
                {
                    string action = mi.Tag as string;

                    if (action != null)
                    {
                        // The item must sit directly in the context menu. The rectangle the menu
                        // was opened on names the image slot the action applies to.
                        ContextMenu parent = mi.Parent as ContextMenu;

                        if (parent != null)
                        {
                            Rectangle rect = parent.PlacementTarget as Rectangle;

                            if (rect != null)
                            {
                                string imageKey = rect.Tag as string;

                                if (imageKey != null)
                                {
                                    switch (action)
                                    {
                                        case "Save":
                                            BitmapSource bms = CurrentImage(imageKey);

                                            if(bms != null)
                                                EditBay.Planogram.Doc.App.SaveImage(bms);

                                            break;
                                        case "Edit":
                                            BitmapSource bitmapSource = CurrentImage(imageKey);

                                            if (bitmapSource != null)
                                            {
                                                // The editor works on the current picture. Only a
                                                // confirmed result is stored, as an Add Image doing,
                                                // so cancelling the editor leaves the bay unchanged.
                                                ImageEditor ie = new ImageEditor(bitmapSource, null, imageKey);

                                                ie.Owner = this;
                                                ie.ShowDialog();

                                                if (ie.DialogResult == true)
                                                    AddImage(imageKey, ie.EditImage);
                                            }

                                            break;
                                        case "Open":
                                            BitmapSource bms2 = EditBay.Planogram.Doc.App.OpenImage();

                                            if (bms2 != null)
                                                AddImage(imageKey, bms2);

                                            break;
                                        case "Paste":
                                            BitmapSource bms3 = Clipboard.GetImage();

                                            if (bms3 != null)
                                                AddImage(imageKey, bms3);

                                            break;
                                        case "Copy":
                                            BitmapSource bms4 = CurrentImage(imageKey);

                                            if (bms4 != null)
                                                Clipboard.SetImage(bms4);

                                            break;
                                        case "Delete":
                                            // Delete is recorded like any other edit, so it can be
                                            // undone or rolled back on cancel. The menu shows it
                                            // only when the slot holds a picture.
                                            DoingObj doingDelete = new DoingObj(EditBay.Planogram.Doc) { doingAction = "Delete Image", targetObject = EditBay, doingReference = imageKey };
                                            doingDelete.DoingDo(false);

                                            Undos.Add(doingDelete);
                                            Redos.Clear();

                                            EditBay.CallPropertyChanged("ObjectDescription");
                                            break;
                                        case "ImageResources":
                                            // The sender here is the ImageResources entry, so the
                                            // clicked generated entry is taken from the original
                                            // source. A click on the parent entry itself carries a
                                            // string tag and is ignored.
                                            MenuItem item = e.OriginalSource as MenuItem;

                                            if(item != null)
                                            {
                                                object objct = item.Tag;

                                                if(objct is int)
                                                {
                                                    int iValue = (int)objct;

                                                    // The bounds check skips an index that is past the
                                                    // end of the current resource list.
                                                    if (EditBay.Planogram.Doc.ImageResources.Count > iValue)
                                                        AddImage(imageKey, EditBay.Planogram.Doc.ImageResources[iValue]);
                                                }
                                            }

                                            break;
                                        default:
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
        /// Returns the picture in the named slot, or null when the key is unknown or the slot is
        /// empty. Save, Edit and Copy do nothing on that null.
        /// </summary>
        private BitmapSource CurrentImage(string imageKey)
        {
            string[] imageKeys = { "Bay Back", "Base Front", "Base Right", "Base Top", "Base Bottom", "Base Left" };

            if (imageKeys.Contains(imageKey))
            {
                int imageIx = Array.IndexOf(imageKeys, imageKey);

                if (EditBay.Images.ContainsKey(imageIx))
                {
                    return EditBay.Images[imageIx];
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
        /// Stores a picture in a slot through an Add Image doing, so opening, pasting, editing or
        /// picking a resource can all be undone. An unknown key records nothing.
        /// </summary>
        private void AddImage(string imageKey, BitmapSource bms)
        {
                string[] imageKeys = { "Bay Back", "Base Front", "Base Right", "Base Top", "Base Bottom", "Base Left" };

                if (imageKeys.Contains(imageKey))
                {
                    int imageIx = Array.IndexOf(imageKeys, imageKey);
                    DoingObj doingDelete = new DoingObj(EditBay.Planogram.Doc) { doingAction = "Add Image", targetObject = EditBay, referenceObject2 = bms, doingReference = imageKey };
                    doingDelete.DoingDo(false);

                    Undos.Add(doingDelete);
                    Redos.Clear();

                    EditBay.CallPropertyChanged("ObjectDescription");
                }
        }

        private void JellyButton_BayFunction_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                JellyButton jb = sender as JellyButton;

                if (jb != null)
                {
                    string doFunction = jb.Tag as string;

                    if (doFunction != null)
                    {
                        DoingObj doingBay = null;

                        switch (doFunction)
                        {
                            // The doing gets two positions derived from BayIndex. For BayIndex 3,
                            // Bay Left gets index1 2 and index2 1, and Bay Right gets index1 2 and
                            // index2 3.
                            case "BayLeft": doingBay = new DoingObj(EditBay.Planogram.Doc) { doingAction = "Bay Left", index1 = EditBay.BayIndex - 1, index2 = EditBay.BayIndex - 2, targetObject = EditBay }; break;
                            case "BayRight": doingBay = new DoingObj(EditBay.Planogram.Doc) { doingAction = "Bay Right", index1 = EditBay.BayIndex - 1, index2 = EditBay.BayIndex, targetObject = EditBay }; break;
                            // Delete Bay stores the bay's description as its reference, read
                            // before the deletion runs.
                            case "BayDelete": doingBay = new DoingObj(EditBay.Planogram.Doc) { doingAction = "Delete Bay", targetObject = EditBay, index1 = EditBay.BayIndex - 1, doingReference = EditBay.ObjectDescription }; break;
                            case "BayClone":
                                // The planogram builds the clone doing itself, and it is recorded
                                // as returned with no DoingDo call here. doingBay stays null, so
                                // the shared block below is skipped.
                                Undos.Add(EditBay.Planogram.CloneBayDoing(EditBay));
                                Redos.Clear();
                                UpdateScreen();
                                break;
                        }

                        if (doingBay != null)
                        {
                            doingBay.DoingDo(false);

                            Undos.Add(doingBay);
                            Redos.Clear();
                            UpdateScreen();

                            // The deleted bay is not left open to edit. Every change so far, this
                            // delete included, is committed to the document and the window closes.
                            if (doFunction == "BayDelete")
                            {
                                GreenTick_Click(sender, e);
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
        
        private void ColourPicker_ColourChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                ColourPicker cp = sender as ColourPicker;

                if(cp != null)
                {
                    BindingExpression be = cp.GetBindingExpression(ColourPicker.ColourProperty);

                    if(be != null)
                    {
                        string oldColour = null;

                        switch(be.ResolvedSourcePropertyName)
                        {
                            case "Colour": oldColour = EditBay.Colour; break;
                            case "BorderColour": oldColour = EditBay.BorderColour; break;
                            case "BaseColour": oldColour = EditBay.BaseColour; break;
                            case "BaseBorderColour": oldColour = EditBay.BaseBorderColour; break;
                        }

                        // A change is recorded only when the bay had a colour and the picker now
                        // differs. A property name not listed leaves oldColour null, so nothing is
                        // recorded.
                        if(!string.IsNullOrEmpty(oldColour) && oldColour != cp.Colour)
                        {
                            DoingObj du = new DoingObj(EditBay.Planogram.Doc) { doingAction = "Change Colour", referenceObject1 = oldColour, referenceObject2 = cp.Colour, targetObject = EditBay, doingReference = SpannerFunctions.SpaceByCapitals(be.ResolvedSourcePropertyName) };

                            du.DoingDo(false);
                            Undos.Add(du);
                            Redos.Clear();
                            UpdateScreen();
                        }

                        // Rereads the bay into the picker, so the picker shows the colour the bay
                        // now holds.
                        be.UpdateTarget();
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // Escape cancels like the red cross and reverts every change made in the session.
                if(e.Key == Key.Escape)
                {
                    ExitThis();
                }
                else if(e.Key == Key.Z)
                {
                    // Z and Y count only while either Ctrl key is held, giving the usual undo and
                    // redo shortcuts.
                    if(Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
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
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Walks the visual tree from the given element and makes each bound TextBox reread its
        /// source. A TextBox's own children are not visited, and children that are not UIElements
        /// are skipped along with everything below them.
        /// </summary>
        private void UpdateTree(UIElement uie)
        {
            if (uie != null)
            {
                TextBox tb = uie as TextBox;

                if (tb != null)
                {
                    BindingExpression be = tb.GetBindingExpression(TextBox.TextProperty);

                    if (be != null)
                    {
                        be.UpdateTarget();
                    }
                }
                else
                {
                    int children = System.Windows.Media.VisualTreeHelper.GetChildrenCount(uie);

                    if (children > 0)
                    {
                        for (int n = 0; n < children; n++)
                        {
                            DependencyObject dpo = System.Windows.Media.VisualTreeHelper.GetChild(uie, n);

                            if (dpo != null)
                            {
                                UIElement uieChild = dpo as UIElement;

                                if (uieChild != null)
                                {
                                    UpdateTree(uieChild);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
