/*
 * Runs a dialog that edits one shelf fitting in place and keeps its own undo history while it is
 * open. Each control handler builds a DoingObj, applies it at once with DoingDo(false), appends it
 * to Doings and clears ReDoings. Undo and redo inside the dialog move entries between Doings and
 * ReDoings, reversing with DoingDo(true). Cancelling (red cross or Escape) reverses every entry in
 * Doings newest first. Confirming (green tick) hands the entries in order to the document's undo
 * list, so the edits stay. After most edits the handlers raise ObjectDescription and refresh the
 * control from its binding, so the control shows the stored value rather than the raw input.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices.ComTypes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

using Image = System.Windows.Controls.Image;
using Clipboard = System.Windows.Clipboard;

namespace Spanner2
{
  /// <summary>
  /// Interaction logic for CurvedShelfEditor.xaml
  /// </summary>
  public partial class CurvedShelfEditor : Window
  {
    /// <summary>
    /// Edits are applied to this object directly while the dialog is open, which is why cancelling
    /// has to reverse them rather than discard a copy.
    /// </summary>
    public FittingObj EditShelf { get; set; }
    /// <summary>
    /// Applied changes, oldest first; undo takes from the end, confirm forwards them in this order,
    /// cancel reverses them from the end.
    /// </summary>
    public ObservableCollection<DoingObj> Doings { get; set; }
    /// <summary>
    /// Changes undone inside the dialog; every newly recorded edit clears it, so redo can only
    /// replay onto the state the undo left behind.
    /// </summary>
    public ObservableCollection<DoingObj> ReDoings { get; set; }

    /// <summary>
    /// Maps the Flow text to the combo box position and is the inverse of FlowFromIndex; any other
    /// text gives -1, which leaves the combo box with no selection.
    /// </summary>
    public int FlowIndex
    {
      get
      {
        if (this.EditShelf.Flow == "Left to Right") { return 0; }
        else if (this.EditShelf.Flow == "Right to Left") { return 1; }
        else if (this.EditShelf.Flow == "Spread Even") { return 2; }
        else if (this.EditShelf.Flow == "Facings") { return 3; }
        else if (this.EditShelf.Flow == "Manual") { return 4; }
        return -1;
      }
    }

    /// <summary>
    /// DataContext is the window itself, so XAML bindings go through EditShelf, FlowIndex and the
    /// collections declared here.
    /// </summary>
    public CurvedShelfEditor(FittingObj shelf)
    {
      InitializeComponent();

      this.EditShelf = shelf;
      this.Doings = new ObservableCollection<DoingObj>();
      this.ReDoings = new ObservableCollection<DoingObj>();
      this.DataContext = this;
    }

    /// <summary>
    /// Pressing the left button anywhere not handled by a child control starts a window drag, which
    /// DragMove requires the button to be down for.
    /// </summary>
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
      base.OnMouseLeftButtonDown(e);
      this.DragMove();
    }

    private void RedCross_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        this.ExitThis();
      }
      catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
    }

    /// <summary>
    /// Reverse walks newest to oldest so each change is undone on the state it produced; e.g. Width
    /// then Height edits are restored Height first, then Width.
    /// </summary>
    private void ExitThis()
    {
      foreach (var doe in this.Doings.Reverse())
      {
        doe.DoingDo(true);
      }
      this.Close();
    }
    /// <summary>
    /// Changes are already applied, so they are only registered with the document in the order they
    /// were made, not executed again.
    /// </summary>
    private void GreenTick_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        foreach (var doe in this.Doings)
        {
          this.EditShelf.Planogram.Doc.AddUndo(doe);
        }
        this.Close();
      }
      catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
    }
    
    /// <summary>
    /// Finds the FittingObj property a text box's Text is bound to, by the binding's resolved
    /// source name; gives null when there is no binding, no resolved name or no such public
    /// property.
    /// </summary>
    private PropertyInfo? TextBoxTextProperty(TextBox textBox)
    {
      if (textBox.GetBindingExpression(TextBox.TextProperty) is BindingExpression be &&
        !string.IsNullOrEmpty(be.ResolvedSourcePropertyName))
      {
        return typeof(FittingObj).GetProperty(be.ResolvedSourcePropertyName);
      }
      return null;
    }
    /// <summary>
    /// Converts the typed physical measurement to a long and records a change only when the bound
    /// property holds a long that differs from it; the box is refreshed from its binding either
    /// way.
    /// </summary>
    private void TextBox_Physical_LostFocus(object sender, RoutedEventArgs e)
    {
      try
      {
        if (sender is TextBox tb)
        {
          var pi = this.TextBoxTextProperty(tb);
          if (pi != null)
          {
            var val = this.EditShelf.Planogram.Doc.App.PhysicalMeasurementToSpannerMeasurement(tb.Text);
            // Properties whose value is not a boxed long are skipped, so only long-valued bindings
            // can be edited through this handler.
            if (pi.GetValue(this.EditShelf) is object ot && ot != null && ot is long lg)
            {
              if (lg != val)
              {
                bool addIt = true;
                string ac = "Change Position";
                string propName = pi.Name;
                // Sizes must stay positive, while riser, merch depth, separations, radii and
                // border thickness may be zero; offsets accept any value. Unlisted properties keep
                // "Change Position" and their raw name. Example: a Width entry converting to 0
                // makes addIt false, so nothing is recorded.
                switch (pi.Name)
                {
                  case "Height":
                  case "Width":
                  case "Depth":
                  case "MaxMerchHeight":
                    addIt = val > 0;
                    ac = "Change Dimension";
                    break;
                  case "Riser":
                  case "MaxMerchDepth":
                    addIt = val >= 0;
                    ac = "Change Dimension";
                    break;
                  case "YOffset":
                  case "ZOffset":
                    ac = "Change Dimension";
                    propName = SpannerFunctions.SpaceByCapitals(propName);
                    break;
                  case "EdgeSeparation":
                  case "BackSeparation":
                  case "BackLeftRadius":
                  case "MinimumSeparation":
                  case "MinimumFacingWidth":
                  case "BorderThickness":
                  case "FrontLeftRadius":
                  case "BackRightRadius":
                  case "FrontRightRadius":
                    ac = "Change Dimension";
                    addIt = val >= 0;
                    propName = SpannerFunctions.SpaceByCapitals(propName);
                    break;
                }
                if (addIt)
                {
                  // long1 and long2 hold the old and new value. positionsDetails is taken in the
                  // initializer, before DoingDo runs, so it describes the layout prior to the
                  // change.
                  DoingObj dob = new DoingObj(this.EditShelf.Planogram.Doc)
                  {
                    doingAction = ac,
                    long1 = lg, long2 = val,
                    targetObject = this.EditShelf,
                    doingReference = propName,
                    positionsDetails = this.EditShelf.Planogram.PositionsDetails(),
                  };
                  dob.DoingDo(false);
                  this.Doings.Add(dob);
                  this.ReDoings.Clear();
                }
              }
            }
          }
          // Rewrites the box from the source, so rejected or unchanged input is replaced by the
          // stored value.
          BindingExpression boe = tb.GetBindingExpression(TextBox.TextProperty);
          boe.UpdateTarget();
          this.EditShelf.CallPropertyChanged("ObjectDescription");
        }
      }
      catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
    }

    /// <summary>
    /// Moves the shelf one notch up or down by setting Y so that the top lands on a notch of its
    /// bay; this does nothing without a bay or when the new Y would not be positive.
    /// </summary>
    private void Button_ChangeNotch_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        if (this.EditShelf.Bay() != null)
        {
          if (sender is Button bt && bt.Tag is string tg)
          {
            // Counts notches from the bay's NotchOffset to the shelf top. Example: NotchOffset
            // 100, NotchSeparation 50, TopOfFitting 300 gives 4.0; a top of 320 gives 4.4.
            var notchNumberDown = (double)(this.EditShelf.TopOfFitting - this.EditShelf.Bay().NotchOffset) / (double)this.EditShelf.Bay().NotchSeparation;
            long val;
            // A top exactly on a notch moves a whole notch: with 4.0, Down gives 3 and any other
            // tag gives 5; with Height 20, Up gives Y = 100 + 5 × 50 − 20 = 330.
            if (notchNumberDown == Math.Round(notchNumberDown))
            {
              long nDir = tg == "Down" ? -1 : 1;
              long nOffset = (long)Math.Round(notchNumberDown) + nDir;
              val = this.EditShelf.Bay().NotchOffset + nOffset * this.EditShelf.Bay().NotchSeparation - this.EditShelf.Height;
            }
            else
            {
              // A top between notches snaps to the nearest one in the chosen direction: 4.4 goes
              // to 4 for Down (Y 280) and to 5 otherwise (Y 330).
              long nOffset = tg == "Down" ? (long)Math.Floor(notchNumberDown) : (long)Math.Ceiling(notchNumberDown);
              val = this.EditShelf.Bay().NotchOffset + nOffset * this.EditShelf.Bay().NotchSeparation - this.EditShelf.Height;
            }
            // A result of zero or less would put the shelf bottom at or below the bay base line,
            // so it is ignored.
            if (val > 0)
            {
              DoingObj dob = new DoingObj(this.EditShelf.Planogram.Doc)
              {
                doingAction = "Change Position",
                long1 = this.EditShelf.Y, long2 = val,
                targetObject = this.EditShelf,
                doingReference = "Y",
                positionsDetails = this.EditShelf.Planogram.PositionsDetails(),
              };
              dob.DoingDo(false);
              this.Doings.Add(dob);
              this.ReDoings.Clear();
              this.EditShelf.CallPropertyChanged("ObjectDescription");
            }
          }
        }
      }
      catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
    }
    /// <summary>
    /// Puts the shelf top on the typed notch number, counted from NotchOffset. Example: notch 3,
    /// offset 100, separation 50, Height 20 gives Y = 230. Both branches give the same value, so
    /// the current alignment does not affect it.
    /// </summary>
    private void TextBox_NotchIndex_LostFocus(object sender, RoutedEventArgs e)
    {
      try
      {
        if (sender is TextBox tb)
        {
          // Non-numeric or negative text records nothing, and the refresh below restores the bound
          // value.
          if (int.TryParse(tb.Text, out int ind))
          {
            if (ind >= 0)
            {
              var notchNumberDown = (double)(this.EditShelf.TopOfFitting - this.EditShelf.Bay().NotchOffset) / (double)this.EditShelf.Bay().NotchSeparation;
              long val;
              if (notchNumberDown == Math.Round(notchNumberDown))
              {
                val = this.EditShelf.Bay().NotchOffset + ind * this.EditShelf.Bay().NotchSeparation - this.EditShelf.Height;
              }
              else
              {
                val = this.EditShelf.Bay().NotchOffset + ind * this.EditShelf.Bay().NotchSeparation - this.EditShelf.Height;
              }
              if (val > 0)
              {
                DoingObj dob = new DoingObj(this.EditShelf.Planogram.Doc)
                {
                  doingAction = "Change Position",
                  long1 = this.EditShelf.Y, long2 = val,
                  targetObject = this.EditShelf,
                  doingReference = "Y",
                  positionsDetails = this.EditShelf.Planogram.PositionsDetails(),
                };
                dob.DoingDo(false);
                this.Doings.Add(dob);
                this.ReDoings.Clear();
                this.EditShelf.CallPropertyChanged("ObjectDescription");
              }
            }
          }
          BindingExpression boe = tb.GetBindingExpression(TextBox.TextProperty);
          boe.UpdateTarget();
        }
      }
      catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
    }
    /// <summary>
    /// Parses an angle in degrees, with or without a degree sign, and stores it in hundredths of a
    /// degree; e.g. "12.5°" becomes 1250. The box's Tag selects which angle is changed.
    /// </summary>
    private void TextBox_Angle_LostFocus(object sender, RoutedEventArgs e)
    {
      try
      {
        if (sender is TextBox tb)
        {
          if (tb.Tag is string tg)
          {
            if (double.TryParse(tb.Text.Replace("°", string.Empty), out double val))
            {
              int intVal = (int)Math.Round(val * 100);
              int old = 0;
              {
                int right = 0;
                bool isOk = true;
                // Slope must lie within ±45° inclusive, and the merchandising angle strictly
                // between 45° and 135°. For Slope the current AngleRight travels with the change
                // in referenceObject3.
                switch (tg)
                {
                  case "Slope":
                    isOk = intVal >= -4500 && intVal <= 4500;
                    old = this.EditShelf.AngleDown;
                    right = this.EditShelf.AngleRight;
                    break;
                  case "Merchandising Angle":
                    isOk = intVal > 4500 && intVal < 13500;
                    old = this.EditShelf.MerchandiseAngle;
                    break;
                }
                if (isOk)
                {
                  DoingObj dob = new DoingObj(this.EditShelf.Planogram.Doc)
                  {
                    doingAction = "Change Angle",
                    referenceObject1 = old, referenceObject2 = intVal, referenceObject3 = right,
                    targetObject = this.EditShelf,
                    doingReference = tg,
                  };
                  dob.DoingDo(false);
                  this.Doings.Add(dob);
                  this.ReDoings.Clear();
                  this.EditShelf.CallPropertyChanged("ObjectDescription");
                }
              }
            }
            BindingExpression boe = tb.GetBindingExpression(TextBox.TextProperty);
            boe.UpdateTarget();
          }
        }
      }
      catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
    }
    /// <summary>
    /// Inverse of FlowIndex; an index outside 0 to 4, such as -1 when the selection is cleared,
    /// gives an empty string.
    /// </summary>
    public string FlowFromIndex(int indx)
    {
      switch (indx)
      {
        case 0: return "Left to Right";
        case 1: return "Right to Left";
        case 2: return "Spread Even";
        case 3: return "Facings";
        case 4: return "Manual";
      }
      return string.Empty;
    }
    /// <summary>
    /// SetFlow decides whether a change is needed and returns the change, or null. This handler
    /// applies and records it, then re-reads SelectedIndex through FlowIndex so the combo box shows
    /// the stored flow.
    /// </summary>
    private void ComboBox_Flow_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      try
      {
        if (sender is ComboBox cb)
        {
          var dob = this.EditShelf.SetFlow(FlowFromIndex(cb.SelectedIndex));
          if (dob != null)
          {
            dob.DoingDo(false);
            this.Doings.Add(dob);
            this.ReDoings.Clear();
          }
          BindingExpression boe = cb.GetBindingExpression(ComboBox.SelectedIndexProperty);
          boe.UpdateTarget();
          this.EditShelf.CallPropertyChanged("ObjectDescription");
        }
      }
      catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }


    }

    /// <summary>
    /// A Tag of "Undo" undoes; any other string Tag redoes.
    /// </summary>
    private void Button_UndoRedo_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        if (sender is Button bt)
        {
          if (bt.Tag is string tg)
          {
            if (tg == "Undo") this.UndoOne();
            else this.RedoOne();
          }
        }
      }
      catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }


    }
    /// <summary>
    /// Reverses the newest change and moves it to ReDoings. UpdateTree then refreshes every text
    /// box, because the change did not come through one known control.
    /// </summary>
    private void UndoOne()
    {
      if (this.Doings.Count > 0)
      {
        DoingObj don;
        don = this.Doings.Last();
        don.DoingDo(true);
        this.ReDoings.Add(don);
        this.Doings.Remove(don);
        this.EditShelf.CallPropertyChanged("ObjectDescription");
        UpdateTree(this);
      }
    }
    /// <summary>
    /// Mirrors UndoOne: reapplies the newest undone change and moves it back to Doings, leaving the
    /// rest of ReDoings in place for further redo.
    /// </summary>
    private void RedoOne()
    {
      if (this.ReDoings.Count > 0)
      {
        DoingObj don;
        don = this.ReDoings.Last();
        don.DoingDo(false);
        this.Doings.Add(don);
        this.ReDoings.Remove(don);
        this.EditShelf.CallPropertyChanged("ObjectDescription");
        UpdateTree(this);
      }
    }
    /// <summary>
    /// Escape cancels like the red cross; Ctrl+Z and Ctrl+Y call the same undo and redo as the
    /// buttons, with either Ctrl key.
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
        if (e.Key == Key.Z)
        {
          if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
          {
            this.UndoOne();
          }
        }
        else
        if (e.Key == Key.Y)
        {
          if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
          {
            this.RedoOne();
          }
        }
      }
      catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
    }

    /// <summary>
    /// Works out which of the four colour properties the picker is bound to and records a change
    /// only when the old value is non-empty and differs. The picker is then reset from its source,
    /// so an unrecorded change shows the stored colour again.
    /// </summary>
    private void ColourPicker_ColourChanged(object sender, RoutedEventArgs e)
    {
      try
      {
        if (sender is ColourPicker cp)
        {
          BindingExpression boe = cp.GetBindingExpression(ColourPicker.ColourProperty);
          if (boe != null)
          {
            string oldColour = null;
            switch (boe.ResolvedSourcePropertyName)
            {
              case "Colour": oldColour = this.EditShelf.Colour; break;
              case "BorderColour": oldColour = this.EditShelf.BorderColour; break;
              case "RiserColour": oldColour = this.EditShelf.RiserColour; break;
              case "RiserBorderColour": oldColour = this.EditShelf.RiserBorderColour; break;
            }

            if (!string.IsNullOrEmpty(oldColour) && oldColour != cp.Colour)
            {
              DoingObj dob = new DoingObj(this.EditShelf.Planogram.Doc)
              {
                doingAction = "Change Colour",
                referenceObject1 = oldColour, referenceObject2 = cp.Colour,
                targetObject = this.EditShelf,
                doingReference = SpannerFunctions.SpaceByCapitals(boe.ResolvedSourcePropertyName),
              };
              dob.DoingDo(false);
              this.Doings.Add(dob);
              this.ReDoings.Clear();
              this.EditShelf.CallPropertyChanged("ObjectDescription");
            }
            boe.UpdateTarget();
          }
        }
      }
      catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }

    }

    /// <summary>
    /// The Rectangle the context menu was opened on supplies the image key in its Tag, and the menu
    /// item's Tag names the command. Save, Edit and Copy need an existing image, while Open, Paste
    /// and a resource choice replace it through AddImage.
    /// </summary>
    private void MenuItem_Image_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        if (sender is MenuItem mi)
        {
          if (mi.Tag is string tg)
          {

            if (mi.Parent is ContextMenu cm)
            {
              if (cm.PlacementTarget is Rectangle rect)
              {
                if (rect.Tag is string key)
                {
                  switch (tg)
                  {
                    case ("Save"):

                      BitmapSource save = this.CurrentImage(key);
                      if (save != null)
                      {
                        this.EditShelf.Planogram.Doc.App.SaveImage(save);
                      }
                      break;

                    case ("Edit"):
                      BitmapSource edit = this.CurrentImage(key);
                      if (edit != null)
                      {
                        // The editor is modal; only a true DialogResult adds the edited image, and
                        // cancelling leaves the shelf unchanged.
                        ImageEditor ie = new ImageEditor(edit, null, key) { Owner = this };
                        ie.ShowDialog();
                        if (ie.DialogResult == true)
                        {
                          this.AddImage(key, ie.EditImage);
                        }
                      }
                      break;

                    case ("Open"):
                      BitmapSource open = this.EditShelf.Planogram.Doc.App.OpenImage();
                      if (open != null)
                      {
                        this.AddImage(key, open);
                      }
                      break;

                    case ("Paste"):
                      // Clipboard.GetImage returns null when the clipboard holds no image, so
                      // nothing is added then.
                      BitmapSource pasted = (BitmapSource)Clipboard.GetImage();
                      if (pasted != null)
                      {
                        this.AddImage(key, pasted);
                      }
                      break;

                    case ("Copy"):
                      BitmapSource copied = this.CurrentImage(key);
                      if (copied != null)
                      {
                        Clipboard.SetImage(copied);
                      }
                      break;

                    case ("Delete"):
                      
                      // Recorded without checking that an image exists; ContextMenu_Image_Opened
                      // hides Delete when the slot is empty.
                      DoingObj dob = new DoingObj(this.EditShelf.Planogram.Doc)
                      {
                        doingAction = "Delete Image",
                        targetObject = this.EditShelf,
                        doingReference = key,
                      };
                      dob.DoingDo(false);
                      this.Doings.Add(dob);
                      this.ReDoings.Clear();
                      this.EditShelf.CallPropertyChanged("ObjectDescription");
                      break;

                    // The handler sits on the parent item, so the clicked sub-item is
                    // e.OriginalSource; its Tag is the zero-based resource index set when the menu
                    // opened.
                    case ("ImageResources"):
                      if (e.OriginalSource is MenuItem mit)
                      {
                        if (mit.Tag is object ot && ot != null)
                        {
                          if (ot is int n)
                          {
                            if (this.EditShelf.Planogram.Doc.ImageResources.Count > n)
                            {
                              this.AddImage(key, this.EditShelf.Planogram.Doc.ImageResources[n]);
                            }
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
      catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
    }
    /// <summary>
    /// Turns an image key into its position in a fixed list and uses that as the key into
    /// EditShelf.Images; e.g. "Fitting Top" becomes 3. An unknown key or an empty slot gives null.
    /// The list must match the ones in AddImage and ContextMenu_Image_Opened.
    /// </summary>
    private BitmapSource CurrentImage(string imageKey)
    {
      string[] images = { "Shelf Riser", "Fitting Front", "Fitting Right", "Fitting Top", "Fitting Bottom", "Fitting Left", };
      if (images.Contains(imageKey))
      {
        var index = Array.IndexOf(images, imageKey);
        if (this.EditShelf.Images.ContainsKey(index))
        {
          return this.EditShelf.Images[index];
        }
        else return null;
      }
      return null;
    }
    /// <summary>
    /// Records an "Add Image" change carrying the new bitmap and the key text; keys outside the
    /// fixed list are ignored without recording anything.
    /// </summary>
    private void AddImage(string imageKey, BitmapSource bms)
    {
      string[] images = { "Shelf Riser", "Fitting Front", "Fitting Right", "Fitting Top", "Fitting Bottom", "Fitting Left", };
      if (images.Contains(imageKey))
      {
        DoingObj dob = new DoingObj(this.EditShelf.Planogram.Doc)
        {
          doingAction = "Add Image",
          targetObject = this.EditShelf,
          referenceObject2 = bms,
          doingReference = imageKey,
        };
        dob.DoingDo(false);
        this.Doings.Add(dob);
        this.ReDoings.Clear();
        this.EditShelf.CallPropertyChanged("ObjectDescription");
      }
    }

    /// <summary>
    /// Each time the menu opens, items are shown or hidden to match the current image slot, the
    /// clipboard and the document's image resources. Items whose Tag is not listed keep their
    /// visibility, and nothing changes for a key outside the list.
    /// </summary>
    private void ContextMenu_Image_Opened(object sender, RoutedEventArgs e)
    {
      try
      {
        string[] images = { "Shelf Riser", "Fitting Front", "Fitting Right", "Fitting Top", "Fitting Bottom", "Fitting Left", };

        if (sender is ContextMenu cm)
        {
          if (cm.PlacementTarget is Rectangle rect)
          {
            if(rect.Tag is string key)
            {
              if(images.Contains(key))
              {
                var index = Array.IndexOf(images, key);
                foreach (var m in cm.Items.OfType<MenuItem>())
                {
                  if (m.Tag is string mtg)
                  {
                    switch(mtg)
                    {
                      case "Save":
                      case "Copy": 
                      case "Edit":
                      case "Delete": 
                        if(this.EditShelf.Images.ContainsKey(index))
                        {
                          m.Visibility = Visibility.Visible;
                        }
                        else m.Visibility = Visibility.Collapsed;
                        break;


                      case "Paste":
                        if(Clipboard.ContainsImage())
                        {
                          m.Visibility = Visibility.Visible;
                        }
                        else m.Visibility = Visibility.Collapsed;
                        break;

                      // The resource submenu is rebuilt on every opening, with one entry per
                      // resource. Entries are numbered from 1, while each Tag holds the zero-based
                      // index that MenuItem_Image_Click reads back.
                      case "ImageResources":
                        if (this.EditShelf.Planogram.Doc.ImageResources.Count > 0)
                        {
                          m.Visibility = Visibility.Visible;
                          m.Items.Clear();
                          int n = 1;
                          foreach (var bms in this.EditShelf.Planogram.Doc.ImageResources)
                          {
                            MenuItem mi = new MenuItem() { Tag = n-1 };
                            TextBlock tb = new TextBlock() { Text = n.ToString(), Margin = new Thickness(2, 0, 0, 0), Width = 20, HorizontalAlignment = HorizontalAlignment.Right, TextAlignment = System.Windows.TextAlignment.Right, };

                            // The highlight compares object references, so only the exact bitmap
                            // held in the slot is marked, not an equal-looking copy.
                            if(this.EditShelf.Images.ContainsKey(index) && this.EditShelf.Images[index] == bms)
                            {
                              tb.FontWeight = FontWeights.Bold;
                              tb.Foreground = Brushes.MintCream;
                              tb.Background = Brushes.Green;
                            }
                            // Smaller fonts keep two- and three-digit numbers inside the fixed
                            // 20-unit width.
                            if(n >= 100)
                            {
                              tb.FontSize = 8;
                            }
                            else if(n >= 10)
                            {
                              tb.FontSize = 10;
                            }
                            mi.Icon = tb;

                            Image im = new Image() { Source = bms, MaxHeight = 16, MaxWidth = 200, };
                            mi.Header = im;

                            n++;
                            
                            m.Items.Add(mi);
                          }
                        }
                        else m.Visibility = Visibility.Collapsed;
                        break;
                    }
                  }
                }
              }
            }
          }
        }
      }
      catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
    }

    /// <summary>
    /// Keeps a clash pair when either object is this shelf itself or a position on this shelf. Any
    /// other pair, or an item that is not a PhysicalObj pair, is filtered out. Each cast runs only
    /// after typeIndex has confirmed the type.
    /// </summary>
    private void CollectionViewSource_Clashes_Filter(object sender, FilterEventArgs e)
    {
      if (e.Item is Tuple<PhysicalObj, PhysicalObj> tp)
      {
        if (tp.Item1.typeIndex == PhysicalObj.TypeIndexFitting && (FittingObj)tp.Item1 == this.EditShelf)
        {
          e.Accepted = true;
        }
        else
        if (tp.Item2.typeIndex == PhysicalObj.TypeIndexFitting && (FittingObj)tp.Item2 == this.EditShelf)
        {
          e.Accepted = true;
        }
        else
        if (tp.Item1.typeIndex == PhysicalObj.TypeIndexPosition && ((PositionObj)tp.Item1).Fitting == this.EditShelf)
        {
          e.Accepted = true;
        }
        else
        {
          if (tp.Item2.typeIndex == PhysicalObj.TypeIndexPosition && ((PositionObj)tp.Item2).Fitting == this.EditShelf)
          {
            e.Accepted = true;
          }
          else e.Accepted = false;
        }
      }
      else e.Accepted = false;
    }




    /// <summary>
    /// Walks the visual tree and refreshes each text box's Text from its source. It does not
    /// descend into text boxes, and children that are not UIElements are skipped along with
    /// everything below them.
    /// </summary>
    private void UpdateTree(UIElement uie)
    {
      if (uie != null)
      {
        if (uie is TextBox tb)
        {
          BindingExpression boe = tb.GetBindingExpression(TextBox.TextProperty);
          if (boe != null)
          {
            boe.UpdateTarget();
          }
        }
        else
        {
          int count = VisualTreeHelper.GetChildrenCount(uie);
          if (count > 0)
          {
            for (int n = 0; n < count; n++)
            {
              var ob = VisualTreeHelper.GetChild(uie, n);
              if (ob != null)
              {
                if (ob is UIElement uiEl)
                {
                  this.UpdateTree(uiEl);
                }
              }
            }
          }
        }
      }
    }
    /// <summary>
    /// Reads a cover percentage; when the text does not parse, it retries with the digits alone,
    /// e.g. "abc80" becomes 80. If both parses fail, TryParse leaves val at 0, which the range
    /// check then rejects.
    /// </summary>
    private void TextBox_PositionCoverPercent_LostFocus(object sender, RoutedEventArgs e)
    {
      try
      {
        if (sender is TextBox tb)
        {
          double val = double.NaN;
          if (!double.TryParse(tb.Text.Replace("%", string.Empty), out val))
          {
            double.TryParse(new string(tb.Text.Where(c => char.IsNumber(c)).ToArray()), out val);
          }
          if (!double.IsNaN(val))
          {
            if (this.EditShelf.FittingType == "Curved Shelf" && this.EditShelf.Planogram != null)
            {
              // Stored in hundredths of a percent and accepted only from 50% to 100%; e.g. "75%"
              // becomes 7500. Only curved shelves with a planogram take the change.
              var intVal = Convert.ToInt32(val * 100);
              if (intVal >= 5000 && intVal <= 10000 && intVal != this.EditShelf.PositionCover)
              {
                DoingObj dob = new DoingObj(this.EditShelf.Planogram.Doc)
                {
                  doingAction = "Change Dimension",
                  index1 = this.EditShelf.PositionCover, index2 = intVal,
                  targetObject = this.EditShelf,
                  doingReference = "Position Cover",
                  positionsDetails = this.EditShelf.PositionsDetails(),
                };

                dob.DoingDo(false);
                this.Doings.Add(dob);
                this.ReDoings.Clear();

              }
            }
          }
          // The box is refreshed through property-change notice rather than UpdateTarget, so
          // invalid input is replaced by the stored percentage.
          this.EditShelf.CallPropertyChanged("PositionCoverPercent");
          this.EditShelf.CallPropertyChanged("ObjectDescription");

        }
      }
      catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
    }

    /// <summary>
    /// Derives the shelf's Z offset and edge separation from its corner radii, using r − r/√2, the
    /// inset of a quarter-circle arc at its 45° point. Each value that differs is recorded as its
    /// own change, so undo takes them back one at a time.
    /// </summary>
    private void JellyButton_EdgeZOffsetCurvedShelf_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        long maxR = Math.Max(this.EditShelf.FrontLeftRadius, Math.Max(this.EditShelf.FrontRightRadius, Math.Max(this.EditShelf.BackLeftRadius, this.EditShelf.BackRightRadius)));
        long frontR = Math.Max(this.EditShelf.FrontLeftRadius, this.EditShelf.FrontRightRadius);
        double root2 = Math.Sqrt(2);
        // Example: a largest front radius of 100 gives 100 − 71 = 29, since 100/√2 ≈ 70.71 rounds
        // to 71. The result is capped at half the depth.
        long zOffset = frontR - Convert.ToInt64(frontR / root2);
        if (zOffset > this.EditShelf.Depth / 2)
        {
          zOffset = this.EditShelf.Depth / 2;
        }
        // Uses the largest of all four radii. A result of half the width or more, or a negative
        // one, falls back to the current EdgeSeparation, so no edge-separation change is recorded.
        long edgeSeparation = maxR - Convert.ToInt64(maxR / root2);
        if (edgeSeparation >= this.EditShelf.Width / 2 || edgeSeparation < 0)
        {
          edgeSeparation = this.EditShelf.EdgeSeparation;
        }
        if (zOffset != this.EditShelf.ZOffset)
        {
          DoingObj dob3 = new DoingObj(this.EditShelf.Planogram.Doc)
          {
            doingAction = "Change Dimension",
            long1 = this.EditShelf.ZOffset, long2 = zOffset,
            targetObject = this.EditShelf,
            doingReference = "Z Offset",
            positionsDetails = this.EditShelf.Planogram.PositionsDetails(),
          };
          dob3.DoingDo(false);
          this.Doings.Add(dob3);
          this.ReDoings.Clear();
        }
        if (edgeSeparation != this.EditShelf.EdgeSeparation)
        {
          DoingObj dob2 = new DoingObj(this.EditShelf.Planogram.Doc)
          {
            doingAction = "Change Dimension",
            long1 = this.EditShelf.EdgeSeparation, long2 = edgeSeparation,
            targetObject = this.EditShelf,
            doingReference = "Edge Separation",
            positionsDetails = this.EditShelf.Planogram.PositionsDetails(),
          };
          dob2.DoingDo(false);
          this.Doings.Add(dob2);
          this.ReDoings.Clear();
        }
      }
      catch (Exception ex) { MainWindow.SharedApp.ProcessError(ex); }
    }
    /// <summary>
    /// A null IsChecked counts as unchecked. A change is recorded only when it differs from the
    /// shelf's flag and a planogram exists, and the new state travels as "Y" or "N" in
    /// doingReference.
    /// </summary>
    private void CheckBox_ExcludeProductReport_Checking(object sender, RoutedEventArgs e)
    {
      if (sender is CheckBox ck)
      {
        bool value = ck.IsChecked.GetValueOrDefault();
        if (value != this.EditShelf.ExcludeProductReport)
        {
          if (this.EditShelf.Planogram != null)
          {
            DoingObj dob = new DoingObj(this.EditShelf.Planogram.Doc)
            {
              doingAction = "Change Exclude from Product Report",
              targetObject = this.EditShelf,
              doingReference = value ? "Y" : "N",
            };
            dob.DoingDo(false);
            this.Doings.Add(dob);
            this.ReDoings.Clear();
          }
        }
      }
    }
  }
}
