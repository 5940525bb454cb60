/*
 * Edits the floors, ceilings and walls of the open VR view, and deletes any view element, by
 * posting form data to the planogram service and changing the local VRView collections only when
 * the reply has a success status. A text box's lost focus parses and range-checks the typed value,
 * then hands it to ChangeFloorCeilingWallDimension, which resends the whole three-value group for
 * that property. The Change button picks an image from a file, from the clipboard or from images
 * already used on the same kind of surface, then either sends just that image's key or uploads the
 * new bitmap. Each network method sets Wait before posting and clears it afterwards, even when the
 * post threw, because exceptions from the posts are caught and ignored. Choosing a preset tile in
 * a popup builds a preset ID from the element type and the tile's index and passes it to
 * ChangePreset.
 */
using PdfSharp.Pdf;
using SharpGLTF.Scenes;
using SharpGLTF.Validation;
using SkiaSharp;
using Spanner2.Properties;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Formats.Asn1;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices.JavaScript;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Media.TextFormatting;


namespace Spanner2
{
    public partial class VRViewEditor : Window, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Creates a new custom floor, ceiling or wall on the server and adds it locally only after
        /// the server accepts it. Any exception, including a network failure, is swallowed, so a
        /// failed call leaves the view unchanged.
        /// </summary>
        private async Task AddCustom(string type)
        {
            try
            {
                // The ID is made here, before the call, so the server and the local element share
                // the same key without the reply having to be read.
                string newCustomID = ToolkitFunctions.RandUpperSafeString(8).ToLower();
                //usr, g, "type", "view", "tile"
                string url = Settings.Default.vrPlanograms + "/" + "addcustom";

                // The initial tile is sent as three 0.5 values, the same triple the local element
                // gets below, so both sides start in step.
                Dictionary<string, string> formData = new Dictionary<string, string>
                {
                    { "usr", Installation },
                    { "g", Settings.Default.guid },
                    { "type", type },
                    { "view", VRView.ID },
                    { "tile", FloatsString(0.5d, 0.5d, 0.5d) },
                    { "customID", newCustomID }

                };
                // Wait is raised before the await and cleared after the try/catch, so it is
                // cleared on both success and failure.
                Wait = true;
                using (HttpResponseMessage response = await App.WebClient.PostAsync(url, new FormUrlEncodedContent(formData)))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        // A NaN triple stands for "not set", so the new element has no position or
                        // rotation until the user types one; FloatsString is given NaN values
                        // directly.
                        string starrFloorFloats = FloatsString(double.NaN, double.NaN, double.NaN);
                        string startTileFloats = FloatsString(0.5d, 0.5d, 0.5d);
                        // The list is read by position in ListToViewElement: an empty first entry,
                        // then the ID and type, then the NaN triple, the 0.5 triple and the NaN
                        // triple again.
                        VRPlanograms.ViewElement newElement = ListToViewElement([string.Empty, newCustomID, type, starrFloorFloats, startTileFloats, starrFloorFloats]);
                        // Matching is on the type string. "Wall-Left", "Wall-Right" and the other
                        // wall types all start with "Wall" and go into Walls. A type matching none
                        // of the three is stored on the server but added to no local collection.
                        if (type == "Floor") //Floor
                        {
                            VRView.Floors.Add(newElement);
                        }
                        else if (type == "Ceiling") //Ceiling
                        {
                            VRView.Ceilings.Add(newElement);
                        }
                        else if (type.StartsWith("Wall")) //Wall
                        {
                            VRView.Walls.Add(newElement);
                        }
                    }
                }
            }
            catch
            { }
            // Clearing goes through the Wait property only while the wait field is still set, so
            // an unset field causes no extra property change.
            if (wait)
            {
                Wait = false;
            }
        }

        //----------------------------------------text box
        private void TextBox_FloorCeilingWall_LostFocus(object sender, RoutedEventArgs e)
        {
            // One handler serves every coordinate box of a surface. It works out which property
            // was edited from the box's binding, parses the text, range-checks it against the
            // view's size, and sends a change only when the value really differs.
            try
            {
                if (sender as TextBox is TextBox tb)
                {
                    if (tb.DataContext as VRPlanograms.ViewElement is VRPlanograms.ViewElement viewElement)
                    {
                        if (tb.GetBindingExpression(TextBox.TextProperty) is BindingExpression be)
                        {
                            // Reflection on the resolved binding path finds the edited property,
                            // so a new bound double property needs no extra code here, only range
                            // rules below if it needs them.
                            if (typeof(VRPlanograms.ViewElement).GetProperty(be.ResolvedSourcePropertyName) is PropertyInfo pi)
                            {
                                // Only double properties are handled. Their current value d is
                                // kept so it can be compared with the new value and used to
                                // restore the box's text.
                                if (pi.GetValue(viewElement) is Object o && o is double d)
                                {
                                    // nd stays NaN for the localized Start and End words, for an
                                    // empty value and for text that fails to parse, and NaN means
                                    // "clear this value".
                                    double nd = double.NaN;
                                    try
                                    {
                                        if (tb.Text != SpannerLanguage.Start && tb.Text != SpannerLanguage.End)
                                        {
                                            // The parsed measurement is divided by 1,000,000 to
                                            // get the same units as VRView.Width, Depth and
                                            // Height, which the checks below compare against.
                                            nd = MainWindow.SharedApp.PhysicalMeasurementToSpannerMeasurement(tb.Text) / 1000000d;
                                        }
                                    }
                                    catch
                                    {

                                    }
                                    // A NaN result can clear a position or rotation, but scale
                                    // cannot be cleared.
                                    if (double.IsNaN(nd))
                                    {
                                        switch (be.ResolvedSourcePropertyName)
                                        {
                                            case "SX":
                                            case "SY":
                                            case "SZ":
                                                // Raising PropertyChanged makes the binding read the
                                                // unchanged value again, so the box shows the old
                                                // scale instead of the rejected text.
                                                viewElement.CallPropertyChanged(be.ResolvedSourcePropertyName);
                                                return;
                                        }
                                    }
                                    else
                                    {
                                        // Walls and the other surfaces check different axes
                                        // against different sides of the room, so each has its own
                                        // rules.
                                        if(viewElement.Type.StartsWith("Wall"))
                                        {
                                            switch (be.ResolvedSourcePropertyName)
                                            {
                                                case "RX":
                                                case "X":

                                                    // Left and right walls are checked along the view's
                                                    // depth, and front and back walls along its width.
                                                    // Other wall types get no check on X or RX.
                                                    switch (viewElement.Type)
                                                    {
                                                        case "Wall-Left":
                                                        case "Wall-Right":
                                                            // The bounds are open. For example, with Depth 6 the
                                                            // value must lie strictly between -3 and 3, so 3
                                                            // itself becomes NaN. When the old value is already
                                                            // NaN there is nothing to change, so only the box's
                                                            // text is reset.
                                                            if(nd <= - VRView.Depth / 2d || nd >= VRView.Depth / 2d)
                                                            {
                                                                // Setting nd to NaN while d holds a value still
                                                                // reaches the change call below, which sends NaN and
                                                                // so clears the stored value.
                                                                nd = double.NaN;
                                                                if (double.IsNaN(d))
                                                                {
                                                                    viewElement.CallPropertyChanged(be.ResolvedSourcePropertyName);
                                                                }
                                                            }
                                                            break;
                                                        case "Wall-Front":
                                                        case "Wall-Back":
                                                            if (nd <= -VRView.Width / 2d || nd >= VRView.Width / 2d)
                                                            {
                                                                nd = double.NaN;
                                                                if (double.IsNaN(d))
                                                                {
                                                                    viewElement.CallPropertyChanged(be.ResolvedSourcePropertyName);
                                                                }
                                                            }
                                                            break;
                                                    }

                                                    break;
                                                case "RY":
                                                case "Y":
                                                    // A wall's height must lie strictly between 0 and
                                                    // the view height. For example, with Height 2.5 an
                                                    // entry of 2.5 is rejected.
                                                    if(nd <= 0d || nd >= VRView.Height)
                                                    {
                                                        nd = double.NaN;
                                                        if(double.IsNaN(d))
                                                        {
                                                            viewElement.CallPropertyChanged(be.ResolvedSourcePropertyName);
                                                        }
                                                    }
                                                    break;
                                                case "SX":
                                                case "SY":
                                                case "SZ":
                                                    // These scale bounds are inclusive: 0.01 and exactly
                                                    // the view height are both accepted. A rejected
                                                    // scale restores the text and sends nothing.
                                                    if(nd < 0.01d || nd > VRView.Height)
                                                    {
                                                        viewElement.CallPropertyChanged(be.ResolvedSourcePropertyName);
                                                        return;
                                                    }
                                                    break;
                                            }
                                        }
                                        else
                                        {
                                            // Floors and ceilings lie flat, so X and RX are
                                            // checked against the width and Z and RZ against the
                                            // depth. Y and RY are not checked here.
                                            switch (be.ResolvedSourcePropertyName)
                                            {
                                                case "RX":
                                                case "X":
                                                    if (nd <= - VRView.Width / 2d || nd >= VRView.Width / 2d)
                                                    {
                                                        nd = double.NaN;
                                                    }
                                                    break;
                                                case "RZ":
                                                case "Z":
                                                    if (nd <= -VRView.Depth / 2d || nd >= VRView.Depth / 2d)
                                                    {
                                                        nd = double.NaN;
                                                    }
                                                    break;
                                                case "SX":
                                                case "SZ":
                                                case "SY":
                                                    // The scale must fit within both the depth and the
                                                    // width, so the smaller side is the real limit. For
                                                    // example, with Width 4 and Depth 6, a scale of 5 is
                                                    // rejected.
                                                    if(nd < 0.01d || nd > VRView.Depth || nd > VRView.Width)
                                                    {
                                                        viewElement.CallPropertyChanged(be.ResolvedSourcePropertyName);
                                                        return;
                                                    }
                                                    break;
                                            }
                                        }
                                    }
                                    // When both the old and new values are NaN there is nothing to
                                    // send.
                                    if ((!double.IsNaN(d)) || (!double.IsNaN(nd)))
                                    {
                                        if ((!double.IsNaN(d)) || (!double.IsNaN(nd)))
                                        {
                                            // Because NaN never equals NaN, a change between a set
                                            // value and NaN is caught by the explicit IsNaN tests.
                                            // Two equal numbers, such as 1.2 and 1.2, send
                                            // nothing.
                                            if (double.IsNaN(nd) || double.IsNaN(d) || nd != d)
                                            {
                                                // Fire-and-forget: the handler returns at once, and
                                                // the property is updated only if the server accepts
                                                // the change.
                                                _ = ChangeFloorCeilingWallDimension(viewElement, be.ResolvedSourcePropertyName, nd);
                                            }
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
                // Only exceptions raised before the asynchronous call reach here. Failures inside
                // the call are swallowed there.
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
        /// <summary>
        /// Sends a whole three-value group to the server with one axis replaced, then updates that
        /// one property on success or restores the box's text on failure. It also records the
        /// outcome in the success field.
        /// </summary>
        private async Task ChangeFloorCeilingWallDimension(VRPlanograms.ViewElement viewElement, string propertyName, double newValue)
        {
            // success starts as false so that an exception, which the empty catch swallows, leaves
            // it reporting failure.
            success = false;
            try
            {
                string target;
                List<double> lD;
                // The first letter of the property name picks the group. R means rotation and S
                // means scale, and anything else is treated as position, which the server receives
                // as target "X".
                if (propertyName.StartsWith("R"))
                {
                    target = "R";
                    lD = new List<double>() { viewElement.RX, viewElement.RY, viewElement.RZ };
                }
                else if (propertyName.StartsWith("S"))
                {
                    target = "S";
                    lD = new List<double>() { viewElement.SX, viewElement.SY, viewElement.SZ };
                }
                else
                {
                    target = "X";
                    lD = new List<double>() { viewElement.X, viewElement.Y, viewElement.Z };
                }
                List<char> ltrs = new List<char>() { 'X', 'Y', 'Z' };
                // The last letter picks the axis. For example, "SY" replaces index 1 of the scale
                // triple and "X" replaces index 0 of the position triple. A name not ending in X,
                // Y or Z gives index -1, and the resulting exception is swallowed below.
                lD[ltrs.IndexOf(propertyName.Last())] = newValue;
                // The other two axes are sent with their current values, so the server always
                // receives a complete triple.
                string val = FloatsString(lD);

                //usr, g, "view", "id", "target", "val"
                string url = Settings.Default.vrPlanograms + "/" + "changefloorceilingwall";

                Dictionary<string, string> formData = new Dictionary<string, string>
                {
                    { "usr", Installation },
                    { "g", Settings.Default.guid },
                    { "view", VRView.ID },
                    { "id", viewElement.ID },
                    { "target", target },
                    { "val", val }
                };
                // The property is looked up before the await so that the setter applied on success
                // is the one named by the edited box.
                PropertyInfo pi = typeof(VRPlanograms.ViewElement).GetProperty(propertyName);
                Wait = true;
                using (HttpResponseMessage response = await App.WebClient.PostAsync(url, new FormUrlEncodedContent(formData)))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        success = true;
                        if (pi != null)
                        {
                            // The property is set on the UI thread because it raises change
                            // notifications for bound controls.
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                pi.SetValue(viewElement, newValue);
                            });
                        }
                    }
                    else
                    {
                        success = false;

                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // On a non-success status the property is left unchanged, and
                            // re-raising PropertyChanged makes the box show the stored value again
                            // instead of the rejected text.
                            viewElement.CallPropertyChanged(propertyName);
                        });
                    }
                }
            }
            catch { }
            // Reached after both success and a swallowed exception, so Wait does not stay raised
            // after a failed post.
            if (wait)
            {
                Wait = false;
            }
        }
        //----------------------------------------text box end

        private void JellyButtonMaroon_Delete_Click(object sender, RoutedEventArgs e)
        {
            // The button's DataContext is the element shown in its row, and that element is what
            // gets deleted.
            try
            {
                if (sender as JellyButtonMaroon is JellyButtonMaroon jbm)
                {
                    if (jbm.DataContext as VRPlanograms.ViewElement is VRPlanograms.ViewElement ve)
                    {
                        // Fire-and-forget. The element stays in the view until the server confirms
                        // the delete.
                        _ = DeleteViewElement(ve);
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        /// <summary>
        /// Deletes any kind of view element on the server, sending its Table so the server knows
        /// where it is stored, then removes it locally. The collections are searched in the order
        /// Floors, Ceilings, Walls, Blocks, Glbs, Groups, and the element is removed only from the
        /// first one that holds it.
        /// </summary>
        private async Task DeleteViewElement(VRPlanograms.ViewElement viewElement)
        {
            try
            {
                string url = Settings.Default.vrPlanograms + "/" + "deleteviewelement";
                Dictionary<string, string> formData = new Dictionary<string, string>
                {
                    { "usr", Installation },
                    { "g", Settings.Default.guid },
                    { "id", viewElement.ID },
                    { "view", VRView.ID },
                    { "tbl", viewElement.Table }
                };

                Wait = true;
                using (HttpResponseMessage response = await App.WebClient.PostAsync(url, new FormUrlEncodedContent(formData)))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        // Local removal runs only after a success status, so a failed call keeps
                        // the element listed.
                        if (VRView.Floors.Contains(viewElement))
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                VRView.Floors.Remove(viewElement);
                                // Clearing the selection stops the editor from showing an element
                                // that no longer exists.
                                if (selectedFloor == viewElement)
                                {
                                    SelectedFloor = null;
                                }
                            });
                        }
                        else if (VRView.Ceilings.Contains(viewElement))
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                VRView.Ceilings.Remove(viewElement);
                                if (selectedCeiling == viewElement)
                                {
                                    SelectedCeiling = null;
                                }
                            });
                        }
                        else if (VRView.Walls.Contains(viewElement))
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                VRView.Walls.Remove(viewElement);
                                // Only the first matching wall selection is cleared, checked in
                                // the order left, right, front, back.
                                if (selectedLeftWall == viewElement)
                                {
                                    SelectedLeftWall = null;
                                }
                                else if (selectedRightWall == viewElement)
                                {
                                    SelectedRightWall = null;
                                }
                                else if (selectedFrontWall == viewElement)
                                {
                                    SelectedFrontWall = null;
                                }
                                else if (selectedBackWall == viewElement)
                                {
                                    SelectedBackWall = null;
                                }

                            });
                        }
                        else if (VRView.Blocks.Contains(viewElement))
                        {
                            Application.Current.Dispatcher.Invoke(() => VRView.Blocks.Remove(viewElement));
                        }
                        else if (VRView.Glbs.Contains(viewElement))
                        {
                            Application.Current.Dispatcher.Invoke(() => VRView.Glbs.Remove(viewElement));
                        }
                        else if (VRView.Groups.Contains(viewElement))
                        {
                            Application.Current.Dispatcher.Invoke(() => VRView.Groups.Remove(viewElement));
                        }
                        // The top view draws its own copy of the layout, so it is redrawn only
                        // when its tab is showing.
                        if (TabItem_TopView.IsSelected)
                        {
                            Application.Current.Dispatcher.Invoke(() => RefreshTopViewGlbsBlocks());
                        }
                    }

                }

            }
            catch { }
            if (wait)
            {
                Wait = false;
            }
        }

        /// <summary>
        /// For a preset surface this opens the preset popup. Otherwise it offers ways to get an
        /// image and sends the chosen one as the surface's picture.
        /// </summary>
        private void JellyButton_Change_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender as JellyButton is JellyButton jb)
                {
                    if (jb.Parent as StackPanel is StackPanel sp)
                    {
                        if (jb.DataContext as VRPlanograms.ViewElement is VRPlanograms.ViewElement ve)
                        {
                            // Preset elements are picked from the popup list instead of being
                            // given an image.
                            if (ve.ID.StartsWith("-")) //preset ids such as -FLOOR-1 or -CEILING-1
                            {
                                // The popup sits beside the button in the same StackPanel, and the
                                // first one found is opened. ToList never returns null, so the
                                // Count check is the real guard.
                                if (sp.Children.Cast<object>().Where(o => o as Popup != null).Select(o => o as Popup).ToList() is List<Popup> popups && popups != null)
                                {
                                    if (popups.Count > 0)
                                    {
                                        popups[0].IsOpen = true;
                                    }

                                }
                            }
                            else
                            {
                                // imgParts gathers the image keys already used by surfaces of the
                                // same kind, counting only elements that have both a Table and a
                                // PrimitiveSRC.
                                List<string> imgParts = null;
                                if (ve.Type == "Floor")
                                {
                                    imgParts = VRView.Floors.Where(ve => ((!string.IsNullOrEmpty(ve.Table)) && (!string.IsNullOrEmpty(ve.PrimitiveSRC)))).Select(ve => ve.PrimitiveSRC).ToList();
                                }
                                if (ve.Type == "Ceiling")
                                {
                                    imgParts = VRView.Ceilings.Where(ve => ((!string.IsNullOrEmpty(ve.Table)) && (!string.IsNullOrEmpty(ve.PrimitiveSRC)))).Select(ve => ve.PrimitiveSRC).ToList();
                                }
                                if (ve.Type.StartsWith("Wall"))
                                {
                                    imgParts = VRView.Walls.Where(ve => ((!string.IsNullOrEmpty(ve.Table)) && (!string.IsNullOrEmpty(ve.PrimitiveSRC)))).Select(ve => ve.PrimitiveSRC).ToList();
                                }
                                // The GroupJoin counts how many entries in Images have each key.
                                // Keys with no loaded image are dropped, so the "existing image"
                                // option is offered only when there is a picture to show.
                                if (imgParts != null && imgParts.Count > 0)
                                {
                                    //match the keys to confirm the images exist
                                    imgParts = imgParts
                                                .GroupJoin(Images, i => i, I => I.Key, (i, I) => new Tuple<string, int>(i, I.Count()))
                                                .Where(tpl => tpl.Item2 > 0)
                                                .Select(tpl => tpl.Item1)
                                                .ToList();
                                }
                                // The option order is fixed: open from file is always index 0,
                                // existing images is index 1 when offered, and clipboard comes
                                // last.
                                List<string> options =
                                [
                                    $"{SpannerLanguage.Open} {SpannerLanguage.Image} {SpannerLanguage.from} {SpannerLanguage.File}"
                                ];
                                if (imgParts != null && imgParts.Count > 0)
                                {
                                    options.Add($"{SpannerLanguage.Select} {SpannerLanguage.from} {SpannerLanguage.Existing} {SpannerLanguage.Image}");
                                }
                                if (System.Windows.Clipboard.ContainsImage())
                                {
                                    options.Add($"{SpannerLanguage.Get} {SpannerLanguage.from} {SpannerLanguage.Clipboard}");
                                }
                                // With only the file option there is nothing to choose between, so
                                // the file dialog opens straight away.
                                if (options.Count == 1)
                                {
                                    if (MainWindow.SharedApp.OpenImage() is BitmapSource bmsO)
                                    {
                                        _ = ChangeFloorCeilingWallImage(ve, bmsO);
                                    }
                                }
                                else
                                {
                                    ComboChoice cc = new ComboChoice(SpannerLanguage.Get + " " + SpannerLanguage.Image, options);
                                    BitmapSource bms = null;
                                    if (cc.ShowDialog().GetValueOrDefault())
                                    {
                                        // When no existing images are offered, the clipboard
                                        // option is at index 1 instead of 2. The imgParts checks
                                        // send that case to the clipboard too. For example, with
                                        // options [file, clipboard], choosing index 1 reads the
                                        // clipboard.
                                        if (cc.ComboBox_Choice.SelectedIndex == 0)
                                        {
                                            bms = MainWindow.SharedApp.OpenImage();
                                        }
                                        else if (cc.ComboBox_Choice.SelectedIndex == 2 || imgParts == null || imgParts.Count == 0)
                                        {
                                            bms = System.Windows.Clipboard.GetImage();
                                        }
                                        else
                                        {
                                            // Join keeps only the images whose keys are in
                                            // imgParts. Distinct removes repeats when several
                                            // surfaces share one image.
                                            bms = ShowImagePicker(Images
                                                            .Join(imgParts, I => I.Key, i => i, (I, i) => I.Value)
                                                            .Distinct()
                                                            .ToList());
                                        }
                                    }
                                    // A cancelled dialog or an empty result leaves bms null, so
                                    // nothing is sent.
                                    if (bms != null)
                                    {
                                        // The chosen bitmap is compared by reference, so only an
                                        // image picked from Images matches. A file or clipboard
                                        // image is a new object and gets uploaded.
                                        if (Images.Any(I => I.Value == bms))
                                        {
                                            _ = ChangeFloorCeilingWallImageCode(ve, Images.First(I => I.Value == bms).Key);
                                        }
                                        else
                                        {
                                            _ = ChangeFloorCeilingWallImage(ve, bms);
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

        /// <summary>
        /// Shows a modal thumbnail grid over the main window and returns the clicked image, or null
        /// if the window is closed without a pick.
        /// </summary>
        public BitmapSource ShowImagePicker(List<BitmapSource> images)
        {
            Window dialog = new Window
            {
                Title = "Select an Image",
                Width = 450,
                Height = 350,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = System.Windows.Application.Current.MainWindow
            };

            // A WrapPanel items panel lays the thumbnails out in rows that wrap to the window's
            // width.
            ListBox listBox = new ListBox
            {
                ItemsSource = images,
                Padding = new Thickness(10),
                ItemsPanel = new ItemsPanelTemplate(
                    new FrameworkElementFactory(typeof(WrapPanel))
                )
            };

            // Define how each thumbnail looks
            FrameworkElementFactory imageFactory = new FrameworkElementFactory(typeof(System.Windows.Controls.Image));
            imageFactory.SetValue(System.Windows.Controls.Image.WidthProperty, 100.0);
            imageFactory.SetValue(System.Windows.Controls.Image.HeightProperty, 100.0);
            imageFactory.SetValue(System.Windows.Controls.Image.MarginProperty, new Thickness(5));
            // The "." binding uses each item itself, a BitmapSource, as the thumbnail's Source.
            imageFactory.SetBinding(System.Windows.Controls.Image.SourceProperty, new System.Windows.Data.Binding("."));
            listBox.ItemTemplate = new DataTemplate { VisualTree = imageFactory };

            // Close dialog on selection
            listBox.SelectionChanged += (s, e) =>
            {
                if (listBox.SelectedItem != null)
                {
                    // Setting DialogResult on a window opened with ShowDialog closes it, so a
                    // single click both selects and closes.
                    dialog.DialogResult = true;
                }
            };

            dialog.Content = listBox;

            // Return the selected image if one was picked
            return dialog.ShowDialog() == true ? listBox.SelectedItem as BitmapSource : null;
        }
        /// <summary>
        /// Points a surface at an image the server already has, identified by key. The local
        /// PrimitiveSRC changes only after a success status, and errors are swallowed.
        /// </summary>
        private async Task ChangeFloorCeilingWallImageCode(VRPlanograms.ViewElement viewElement, string key)
        {
            try
            {
                //usr, g, "view", "id", "code"
                string url = Settings.Default.vrPlanograms + "/" + "addvweimagecode";
                Dictionary<string, string> formData = new Dictionary<string, string>
                {
                    { "usr", Installation },
                    { "g", Settings.Default.guid },
                    { "view", VRView.ID },
                    { "id", viewElement.ID },
                    { "code", key }
                };
                Wait = true;
                using (HttpResponseMessage response = await App.WebClient.PostAsync(url, new FormUrlEncodedContent(formData)))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        // PrimitiveSRC is set to the key given by the caller, which is a file name
                        // when the call comes from the remote-file check below.
                        viewElement.PrimitiveSRC = key;
                    }
                }
            }
            catch { }
            if (wait)
            {
                Wait = false;
            }
        }
        /// <summary>
        /// Converts the bitmap, derives a repeatable code from it, and either reuses a server file
        /// with that name or uploads the image. Images too small, or with an empty code, are
        /// dropped silently.
        /// </summary>
        private async Task ChangeFloorCeilingWallImage(VRPlanograms.ViewElement viewElement, BitmapSource bms)
        {
            try
            {
                // Bitmaps one pixel wide or high, or smaller, are skipped.
                if (bms != null && bms.PixelHeight > 1 && bms.PixelWidth > 1)
                {
                    bms = ImageManipulation.POTImage(bms);
                    // The code is computed after ImageManipulation.POTImage, so it describes the
                    // converted bitmap that would be uploaded.
                    string code = ImageManipulation.RepeatableImageCode(bms);

                    if (!string.IsNullOrEmpty(code) && code.Length > 1)
                    {
                        // The code's last character picks the format, and the rest becomes the
                        // file name. For example, a code "k3f9p" gives "k3f9.png", and one ending
                        // in any other letter gives ".jpg".
                        string fileName = code.Substring(0, code.Length - 1) + (code.EndsWith("p") ? ".png" : ".jpg");
                        // The remote check avoids uploading a picture the server already holds.
                        // Wait is not raised during this check.
                        if (await ToolkitFunctions.RemoteFileExistsAsync(Settings.Default.vrPlanograms + "/img/" + fileName)) //already exists
                        {
                            // Fire-and-forget; that method raises and clears Wait itself.
                            _ = ChangeFloorCeilingWallImageCode(viewElement, fileName);
                        }
                        else
                        {

                            // The byte encoding and MIME type follow the same last-character rule
                            // as the file name, so the three always match.
                            byte[] fileBytes = code.EndsWith("p") ? ImageManipulation.ConvertBitmapSourceToPngBytes(bms) : ImageManipulation.ConvertBitmapSourceToJpgBytes(bms);
                            string mimeType = code.EndsWith("p") ? "image/png" : "image/jpeg";
                            //usr, g, "image", "code", "id", "view"

                            string url = Settings.Default.vrPlanograms + "/" + "addvweimage";
                            // The using blocks dispose of the form and the byte content after the
                            // post finishes.
                            using (var form = new MultipartFormDataContent())
                            {
                                using (var byteContent = new ByteArrayContent(fileBytes))
                                {
                                    byteContent.Headers.ContentType = new MediaTypeHeaderValue(mimeType);
                                    // The image part carries the derived file name, and the full
                                    // code is sent in its own field.
                                    form.Add(byteContent, "image", fileName);
                                    form.Add(new StringContent(Installation), "usr");
                                    form.Add(new StringContent(Settings.Default.guid), "g");
                                    form.Add(new StringContent(code), "code");
                                    form.Add(new StringContent(viewElement.ID), "id");
                                    form.Add(new StringContent(VRView.ID), "view");
                                    Wait = true;
                                    using (HttpResponseMessage response = await App.WebClient.PostAsync(url, form))
                                    {
                                        if (response.IsSuccessStatusCode)
                                        {
                                            // The new bitmap is stored in Images under its file
                                            // name, so later image choices can offer it as an
                                            // existing image.
                                            Images.Add(fileName, bms);
                                            viewElement.PrimitiveSRC = code;
                                        }
                                        else
                                        {
                                            string responseContent = await response.Content.ReadAsStringAsync();
                                        }
                                    }
                                }
                            }
                        }


                    }
                }
            }
            catch { }
            if (wait)
            {
                Wait = false;
            }
        }

        /// <summary>
        /// Handles a click on a preset tile inside a popup. The popup is stored in the tile's Tag,
        /// and the popup's DataContext is the surface being changed.
        /// </summary>
        private void StackPanel_SelectPreset_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (sender as StackPanel is StackPanel sp)
                {
                    if (sp.DataContext as PresetObj is PresetObj po)
                    {
                        if (sp.Tag is Popup p)
                        {
                            if (p.DataContext as VRPlanograms.ViewElement is VRPlanograms.ViewElement ve)
                            {
                                // The preset lists are searched in the order Floors, Ceilings,
                                // Walls, and the first list holding the preset supplies its index.
                                int ix = Floors.IndexOf(po);
                                if (ix < 0)
                                {
                                    ix = Ceilings.IndexOf(po);
                                }
                                if (ix < 0)
                                {
                                    ix = Walls.IndexOf(po);
                                }
                                if (ix >= 0)
                                {
                                    // The prefix comes from the type's text before its first
                                    // hyphen. For example, a "Wall-Left" element and a preset at
                                    // index 2 give "-WALL-3", and a "Floor" element at index 0
                                    // gives "-FLOOR-1".
                                    string newID = "-" + ve.Type.Split("-")[0].ToUpper() + "-" + (ix + 1).ToString();
                                    // If the ID already starts with this prefix, the preset is
                                    // already applied and nothing is sent. Otherwise, eight random
                                    // lowercase characters are added so each applied preset gets
                                    // its own ID.
                                    if (!ve.ID.StartsWith(newID))
                                    {
                                        ChangePreset(ve, newID + ToolkitFunctions.RandUpperSafeString(8).ToLower(), po);
                                    }
                                }
                                // The popup closes whenever the surface is found, even when the
                                // preset was not found in any list.
                                p.IsOpen = false;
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
    }

}
